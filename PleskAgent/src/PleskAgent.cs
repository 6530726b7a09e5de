/*
 * The panel's migration agent: the IAgent that the panel platforms hand out. It reads quick info
 * and IP addresses through the platform's PsaInfo (created on first use, as it reads the panel
 * database when made) and writes a dump of the selected accounts through DumpWriter. Each panel
 * version has its own agent type, which only gives the platform ID.
 */
using System;
using DraveVio;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using PleskBackup;

namespace PleskAgent
{
    public interface IPleskAgent
    {
        string PlatformID { get; }
    }

    public class Plesk9Agent : IPleskAgent
    {
        public string PlatformID { get { return "{017A949C-640B-4DA3-936B-243E168AA5C7}"; } }
    }

    public class Plesk100Agent : IPleskAgent
    {
        public string PlatformID { get { return "{804731A1-167F-4639-88CD-75FE1383B43F}"; } }
    }

    public class Plesk101Agent : IPleskAgent
    {
        public string PlatformID { get { return "{A7F68863-6467-413F-8C9C-CB053282F24D}"; } }
    }

    public class Plesk102Agent : IPleskAgent
    {
        public string PlatformID { get { return "{181F9531-2F43-403C-A044-4A3628C14A40}"; } }
    }

    public class Plesk103Agent : IPleskAgent
    {
        public string PlatformID { get { return "{EEC3E2CB-D91B-499F-B367-90FA3695237C}"; } }
    }

    public class SmbAgent : IPleskAgent
    {
        public string PlatformID { get { return "{4F7F2495-C885-413B-A127-B8C76959E067}"; } }
    }

    public class PleskAgentImpl<TPsaInfo, TAgent> : MarshalByRefObject, IAgent
        where TPsaInfo : PsaInfoBase
        where TAgent : class, IPleskAgent, new()
    {
        private readonly TAgent m_agent = new TAgent();
        private TPsaInfo m_psaInfo;
        private AgentStatus m_status = AgentStatus.None;

        private TPsaInfo PsaInfo
        {
            get
            {
                if (m_psaInfo == null)
                    m_psaInfo = (TPsaInfo)Activator.CreateInstance(typeof(TPsaInfo));
                return m_psaInfo;
            }
        }

        public string PlatformID
        {
            get { return m_agent.PlatformID; }
        }

        public Version AgentVersion
        {
            get { return GetType().Assembly.GetName().Version; }
        }

        public AgentStatus Status
        {
            get { return m_status; }
        }

        public bool Initialize(MigrationParameters param)
        {
            Logger.Debug(string.Format("{0}::Initialize", GetType()));
            bool initialized = PsaUtils.InitBackup();
            m_status = initialized ? AgentStatus.Initialized : AgentStatus.Error;
            return initialized;
        }

        public DumpDescription InitializeDump(DumpDescription dumpDesc)
        {
            // The dump is written on this host, so there is nothing to fetch.
            return dumpDesc;
        }

        public string GetQuickInfoXml()
        {
            return PsaInfo.GetQuickInfoXml();
        }

        public string GetIPAddressesXml(string selectedAccounts)
        {
            return PsaInfo.GetIPAddressesXml(selectedAccounts);
        }

        public DumpDescription PrepareDump(DumpDescription dumpDesc, string selectedAccounts)
        {
            m_status = AgentStatus.Dumping;
            try
            {
                DumpDescription result = new DumpWriter(PsaInfo, PsaInfo).GetDump(dumpDesc, selectedAccounts);
                result.m_FormatID = DraveVio.Msc.psabackupDumpFormatId;
                result.m_FormatVersion = PsaUtils.getPSABUVersion();
                m_status = AgentStatus.Dumped;
                return result;
            }
            catch (Exception)
            {
                m_status = AgentStatus.Error;
                throw;
            }
        }
    }
}
