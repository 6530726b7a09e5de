/*
 * Adapts installed Parallels Panel (Plesk) versions to the migrator's IMigratorPlatform contract.
 * A generic base class lazily builds a detection object (TPlatform) and an agent built from
 * TPsaInfo and TAgent, and reports the agent version, the platform name and description, and the
 * platform ID. GetAgent reruns detection and throws unless the detection object reports a match.
 * Each concrete subclass binds one dump environment, agent type and IPleskPlatform detector. Each
 * detector decides the match by asking PSAUtils about installed panel versions or the SMB flag.
 */
using System;
using ForeignMigratorCore;
using psacommon;
using System.Diagnostics;
using PleskBackup;
using ForeignMigratorCore.Logger;
using System.Reflection;
using DraveVio;

namespace PleskMigratorPlatform
{
    /// <summary>
    /// TPlatform and TAgent need public parameterless constructors because the lazy properties
    /// below create them with new().
    /// </summary>
    public class PleskMigratorPlatformImpl<TPsaInfo, TAgent, TPlatform> : IMigratorPlatform
        where TPsaInfo: PsaInfoBase
        where TAgent : class, PleskAgent.IPleskAgent, new()
        where TPlatform : class, IPleskPlatform, new()
    {
        /// <summary>
        /// A static constructor on a generic type runs once per closed type, so each concrete
        /// subclass's base runs this check separately. The loader is initialised only when an
        /// install directory is found.
        /// </summary>
        static PleskMigratorPlatformImpl()
        {
            if (PsaUtils.getPSAInstallDir() != null)
            {
                Logger.Debug("Init AssemblyLoader for Parallels Panel");
                AssemblyLoader.Init();
            }
        }

        /// <summary>
        /// Created on first access and then reused for the life of this instance.
        /// </summary>
        private TPlatform m_platform = null;
        private TPlatform Platform
        {
            get
            {
                if (m_platform == null)
                {
                    m_platform = new TPlatform();
                }
                return m_platform;
            }
        }

        /// <summary>
        /// Held as IAgent. The concrete PleskAgentImpl is closed over the same TPsaInfo and TAgent
        /// as this class.
        /// </summary>
        private IAgent m_agent = null;
        private IAgent Agent
        {
            get
            {
                if (m_agent == null)
                {
                    m_agent = new PleskAgent.PleskAgentImpl<TPsaInfo, TAgent>();
                }
                return m_agent;
            }
        }

        #region IMigratorPlatform Members

        public Version AgentVersion
        {
            get
            {
                // The version comes from the assembly that declares IPleskAgent, so it does not
                // depend on which subclass is in use.
                return Assembly.GetAssembly(typeof(PleskAgent.IPleskAgent)).GetName().Version;
            }
        }

        public string PlatformName
        {
            get 
            { 
                // The panel version is queried again on every read rather than cached.
                return "Parallels Panel " + PSAUtils.getPSAVersion().ToString(); 
            }
        }

        public string PlatformID
        {
            get
            {
                // Reading this creates the agent without the detection check that GetAgent
                // performs.
                return Agent.PlatformID;
            }
        }

        public bool PlatformDetected
        {
            get
            {
                TPlatform platform = Platform;
                bool detected = platform.PlatformDetected;
                // GetType() logs the concrete subclass, which shows which version-specific
                // platform answered.
                Logger.Debug(string.Format("{0}::PlatformDetected: ({1})", this.GetType(), detected));
                return detected;
            }
        }

        public IAgent GetAgent(Guid sessionKey)
        {
            // Detection is evaluated on every call, not cached. The exception message includes
            // PlatformName, which queries the panel version again.
            if (!PlatformDetected)
            {
                throw new MigratorException(string.Format("Could not get Agent for Platform ({0})", PlatformName));
            }
            Logger.Debug(string.Format("{0}::GetAgent", this.GetType()));
            return Agent;
        }

        public string PlatformDescription
        {
            get { return string.Format("Migration from Parallels Panel {0} for Windows", PSAUtils.getPSAVersion()); }
        }
        #endregion
    }

    #region Plesk9Platform
    public class Plesk9Platform : IPleskPlatform
    {
    #region IPleskPlatform Members

        public bool PlatformDetected
        {
            get 
            { 
                // Matches when any of the four listed panel versions is reported, or when
                // CheckSmbVersions reports 10.0. For example, a 9.5 panel matches through the
                // first check alone.
                return (PSAUtils.CheckPanelVersions(
                                               new Version(9, 0),
                                               new Version(9, 2),
                                               new Version(9, 3),
                                               new Version(9, 5))
                            || PSAUtils.CheckSmbVersions(new Version(10, 0)));
            }
        }

        #endregion
    }

    /// <summary>
    /// Binds the Plesk 9 dump environment, agent and detector to the generic base.
    /// </summary>
    public class Plesk9MigratorPlatformImpl : PleskMigratorPlatformImpl<PsaInfo<psadump.PsaDumpEnv>, PleskAgent.Plesk9Agent, Plesk9Platform> 
    {
    }
    #endregion

    #region Plesk100Platform
    public class Plesk100Platform : IPleskPlatform
    {
        #region IPleskPlatform Members

        public bool PlatformDetected
        {
            get
            {
                // Only the single version 10.0 is passed to the check here, unlike the
                // four-version list for Plesk 9.
                return PSAUtils.CheckPanelVersions(new Version(10, 0));
            }
        }
        #endregion
    }

    public class Plesk100MigratorPlatformImpl : PleskMigratorPlatformImpl<PsaInfo<psa100dump.PsaDumpEnv>, PleskAgent.Plesk100Agent, Plesk100Platform>
    {
    }
    #endregion

    #region Plesk101Platform
    public class Plesk101Platform : IPleskPlatform
    {
        #region IPleskPlatform Members

        public bool PlatformDetected
        {
            get
            {
                // Passes only version 10.1 to the check.
                return PSAUtils.CheckPanelVersions(new Version(10, 1));
            }
        }
        #endregion
    }

    public class Plesk101MigratorPlatformImpl : PleskMigratorPlatformImpl<PsaInfo<psa101dump.PsaDumpEnv>, PleskAgent.Plesk101Agent, Plesk101Platform>
    {
    }
    #endregion

    #region Plesk102Platform
    public class Plesk102Platform : IPleskPlatform
    {
        #region IPleskPlatform Members

        public bool PlatformDetected
        {
            get
            {
                // Passes only version 10.2 to the check.
                return PSAUtils.CheckPanelVersions(new Version(10, 2));
            }
        }
        #endregion
    }

    public class Plesk102MigratorPlatformImpl : PleskMigratorPlatformImpl<PsaInfo<psa102dump.PsaDumpEnv>, PleskAgent.Plesk102Agent, Plesk102Platform>
    {
    }
    #endregion

    #region Plesk103Platform
    public class Plesk103Platform : IPleskPlatform
    {
        #region IPleskPlatform Members

        public bool PlatformDetected
        {
            get
            {
                // Passes only version 10.3. This variant uses the psa103dumpagent environment
                // rather than a psaNNNdump one.
                return PSAUtils.CheckPanelVersions(new Version(10, 3));
            }
        }
        #endregion
    }

    public class Plesk103MigratorPlatformImpl : PleskMigratorPlatformImpl<PsaInfo<psa103dumpagent.PsaDumpEnv>, PleskAgent.Plesk103Agent, Plesk103Platform>
    {
    }
    #endregion

    #region SmbPlatform
    public class SmbPlatform : IPleskPlatform
    {
        #region IPleskPlatform Members

        public bool PlatformDetected
        {
            get
            {
                // Detection here relies on the IsSmb flag alone, with no version number.
                return PSAUtils.IsSmb;
            }
        }

        #endregion
    }

    public class SmbMigratorPlatformImpl : PleskMigratorPlatformImpl<PsaInfo<smbdumpagent.SmbDumpEnv>, PleskAgent.SmbAgent, SmbPlatform>
    {
    }

    #endregion

    /// <summary>
    /// The single member each detector supplies. PleskMigratorPlatformImpl reads it through its
    /// Platform property.
    /// </summary>
    public interface IPleskPlatform
    {
        bool PlatformDetected
        {
            get;
        }
    }
}
