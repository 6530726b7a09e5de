/*
 * The panel 10.1 dump agent: the 10.0 agent reporting dump version "10.1", and the server, domain
 * and site objects and dumpers that the 10.2 and 10.3 agents extend. psa101dump.PsaDumpEnv creates it.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using psadumpschema;
using psa9dumpagent;

namespace psa101dumpagent
{
    public class Psa101DumpAgent : psa100dumpagent.Psa100DumpAgent
    {
        public Psa101DumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator) : base(dumpEnv, fsCreator) { }

        public override string getDumpVersion()
        {
            return "10.1";
        }
    }

    public class ServerDumpObject : psa100dumpagent.ServerDumpObject
    {
        public ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, Server server) : base(dumpAgent, owner, server) { }

        /// <summary>The file sharing settings of the server: the fileSharing* rows of smb_settings.</summary>
        protected void dumpServerFileSharingSettings()
        {
            Server.fileSharing = new FileSharing();
            foreach (KeyValuePair<string, string> setting in m_smbSettings)
                if (setting.Key.StartsWith("fileSharing", StringComparison.OrdinalIgnoreCase))
                    Server.fileSharing.setting.Add(new FileSharingSetting { name = setting.Key, value = setting.Value });
        }
    }

    public class PSADomainObject : psa100dumpagent.PSADomainObject
    {
        public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Domain domain) : base(dumpAgent, owner, domain) { }
        public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace) : base(dumpAgent, owner, site, webspace) { }
    }

    public class SiteDumpObject : psa100dumpagent.SiteDumpObject
    {
        public SiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, psa100dumpagent.SiteAppDumpObject webspaceSiteApps)
            : base(dumpAgent, owner, site, webspace, webspaceSiteApps) { }
    }
}
