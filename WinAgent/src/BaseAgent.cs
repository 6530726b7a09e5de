/*
 * Provides the shared scout base that looks up a platform by ID through MigratorPlatformsManager,
 * pushes configuration into it and returns that platform's agent. InitializeScout stores the
 * selected-platform config string. setPlatformConfig later passes that string to any platform
 * implementing IConfigurablePlatform, along with the session key the subclass supplies through
 * getSessionKey. InitializeScout should therefore run before getPlatform or getPlatformAgent, or
 * the platform receives a null config. Being a MarshalByRefObject, instances can be called across
 * remoting boundaries, and the remaining scout operations are left abstract.
 */
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using Logger = ForeignMigratorCore.Logger;
using System;

namespace WinAgent
{
    /// <summary>
    /// Base scout implementation
    /// </summary>
    public abstract class BaseAgent: MarshalByRefObject, IScoutBase
    {
        #region IScoutBase Members

        public virtual System.Version CoreVersion
        {
            // Reports the version of the assembly that defines IScoutBase, not that of the
            // concrete scout type.
            get { return System.Reflection.Assembly.GetAssembly(typeof(IScoutBase)).GetName().Version; }
        }

        #region IScoutBase Members

        public virtual void InitializeScout(MigrationParameters scoutConfig)
        {
            // A null config leaves any stored selection untouched instead of clearing it.
            if (scoutConfig == null)
                return;
            // Overwrites the stored config only when the parameters say one exists, so an earlier
            // value survives a later call without one.
            if (scoutConfig.IsSelectedPlatformConfigExists)
                m_selectedPlatfomConfig = scoutConfig.SelectedPlatformConfig;
        }
        #endregion

        #region IScoutBase Members


        public abstract IAgent SelectAgent(string platformID);
        #endregion

        public abstract bool CheckConnection();
        public abstract string GetHostInfo();
        public abstract LogData[] ExtractLogText(LogCategory category);
        public abstract void OpenSession(Guid sessionKey);
        public abstract void EndSession(Guid sessionKey);
        public abstract void RemoveDumpStorage(DumpDescription dumpDesc);

        #region IScoutBase Members


        public virtual bool PlatformDetected(string platformID)
        {
            try
            {
                // getPlatform throws on a null or empty ID; the catch below reports that, like any
                // other failure, and the method then returns false.
                IMigratorPlatform platform = getPlatform(platformID);
                if (platform != null)
                    return platform.PlatformDetected;
            }
            catch (Exception exc)
            {
                Msc.HandleException(exc, true, true);
            }
            return false;

        }
        #endregion

        #endregion
        /// <summary>
        /// Looks up the platform and, if it is configurable, configures it before returning it, so
        /// callers get a configured instance. The result is null when the manager finds no match;
        /// getPlatformAgent checks for that case.
        /// </summary>
        protected IMigratorPlatform getPlatform(string platformID)
        {
            if (platformID == null || platformID == string.Empty)
                throw new ArgumentException("platformID");
            Logger.Logger.Info("BaseAgent.getPlatform started", platformID);
            IMigratorPlatform platform = MigratorPlatformsManager.GetPlatformByID(platformID);
            IConfigurablePlatform configurable = platform as IConfigurablePlatform;
            if (configurable != null)
            {
                setPlatformConfig(platformID, configurable);
            }
            Logger.Logger.Info("BaseAgent.getPlatform finished", platformID);
            return platform;

        }
        /// <summary>
        /// Passes the current session key to GetAgent, so a session should be open before an agent
        /// is requested. A missing platform becomes a MigratorException with a localized message.
        /// </summary>
        protected IAgent getPlatformAgent(string platformID)
        {
            IMigratorPlatform platform = getPlatform(platformID);
            if (platform != null)
                return platform.GetAgent(getSessionKey());
            else
                throw new MigratorException(WALocalization.GetString("ERR_UNABLE_FIND_PLATFORM", platformID));
        }

        /// <summary>
        /// Subclasses may override this to apply more config; the WinAgentImpl override calls this
        /// method first.
        /// </summary>
        protected virtual void setPlatformConfig(string platformID, IConfigurablePlatform configurablePlatform)
        {
            if (platformID == null )
                throw new ArgumentNullException("platformID");
            if (platformID == string.Empty)
                throw new ArgumentException("platformID is empty string");
            if (configurablePlatform == null)
                throw new ArgumentNullException("configurablePlatform");
            Logger.Logger.Info("BaseAgent.setPlatformConfig finished", platformID);
            Guid session = getSessionKey();
            Logger.Logger.Info("session key", session.ToString());
            Logger.Logger.Info("session key", m_selectedPlatfomConfig == null ? "NULL" : m_selectedPlatfomConfig);
            // Forwards the stored selected config, or null when none was given, so the platform is
            // always told which config applies.
            if (m_selectedPlatfomConfig != null)
                configurablePlatform.SetPlatformConfig(session, m_selectedPlatfomConfig);
            else

                configurablePlatform.SetPlatformConfig(session, null);
            Logger.Logger.Info("BaseAgent.setPlatformConfig finished", platformID);
        }
        /// <summary>
        /// Supplies the session key that is passed to platforms and agents.
        /// </summary>
        abstract protected Guid getSessionKey();
        /// <summary>
        /// Selected-platform config string set by InitializeScout; null until then.
        /// </summary>
        protected string m_selectedPlatfomConfig;
    }
}
