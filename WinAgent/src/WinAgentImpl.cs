/*
 * Serves as the remotable Windows scout. It reports detected hosting platforms, OS bitness and CPU
 * load as one XML string and tracks a single client session. Once SelectAgent has chosen a
 * platform agent, it forwards each IAgent call to that agent. The host calls the static Init to
 * set up in-memory logs and the CPU counter, Init(string) to add file logs and set the dump
 * folder, and DeInit to release the counter. The session key and the counter are static, so all
 * instances share them. Dumps go into uniquely named subfolders of a base folder, and only paths
 * strictly inside that base can be removed.
 */
using System;
using System.Reflection;
using System.Management;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using Logger = ForeignMigratorCore.Logger;
using System.Xml;
using System.Text;
using System.IO;
using System.Threading;

namespace WinAgent
{
	/// <summary>
	/// This object is the base object of this library
	/// </summary>
	public sealed class WinAgentImpl: BaseAgent, IAgent
	{
        /// <summary>
		/// WinAgentImpl constructor
		/// </summary>
		public WinAgentImpl ()	
		{
            // Starts with the folder that holds this assembly; Init(string) later strips a
            // webservice\bin segment from it.
            MigratorConfig.WorkDirectory = System.IO.Path.GetDirectoryName(GetType().Assembly.Location);
            Logger.Logger.Debug($"WinAgentImpl.WinAgentImpl() WorkDirectory='{MigratorConfig.WorkDirectory}'");
            AssemblyLoader.Init();
		}
		/// <summary>
		/// Only logs finalization; the shared CPU counter is released by DeInit, not here.
		/// </summary>
		~WinAgentImpl()
		{
            Logger.Logger.Debug("WinAgentImpl.~WinAgentImpl()");
        }

        #region Private misc
        /// <summary>
        /// Guards each forwarded IAgent call, because SelectAgent must have set m_agent first.
        /// </summary>
        private void checkAgentDeployed()
        {
            if (m_agent == null)
                throw new InvalidOperationException("Agent is not deployed");
        }
        #endregion


        /// <summary>
        /// This method should be called by service before calls to other methods
        /// </summary>
        /// <param name="WorkFolder">Working folder of the Service</param>
        public void Init(string WorkFolder)
        {
            AbstractLogWriter logWriter;
            // Adds file-based trace and admin logs in the service's work folder, alongside any
            // memory writers added by the static Init.
            logWriter = new TraceFileLogWriter("AgentTrace", System.IO.Path.Combine(WorkFolder, "winagenttrace.txt"));
            Logger.Logger.AddLogWriter(logWriter);
            logWriter = new AdminFileLogWriter("AdminTrace", System.IO.Path.Combine(WorkFolder, "winagentadm.txt"));
            Logger.Logger.AddLogWriter(logWriter);

            Logger.Logger.Debug("WinAgentImpl.Init()");
            // Stores the work folder as the dump location. getDumpBaseDirectory reads this value
            // before the app settings, so it takes precedence.
            System.AppDomain.CurrentDomain.SetData("DumpDirectory", WorkFolder);
            Logger.Logger.Debug(String.Format("WinAgentImpl.WinAgentImpl() Webservice WorkDirectory='{0}'", MigratorConfig.WorkDirectory));
            
            if (MigratorConfig.WorkDirectory != null)
            {
                // Lower-cases the path and removes the webservice\bin segment. For example,
                // c:\App\WebService\bin becomes c:\app\, the parent install folder.
                MigratorConfig.WorkDirectory = MigratorConfig.WorkDirectory.ToLower().Replace(@"webservice\bin", String.Empty);
                Logger.Logger.Debug(String.Format("WinAgentImpl.WinAgentImpl() Webservice Change WorkDirectory='{0}'", MigratorConfig.WorkDirectory));
            }
        }

        public static void Init()
        {
            AbstractLogWriter logWriter;
            // The names MemoryTrace and MemoryAdmin must match the ones that ExtractLogText looks
            // up.
            logWriter = new TraceMemoryLogWriter("MemoryTrace");
            Logger.Logger.AddLogWriter(logWriter);
            logWriter = new AdminMemoryLogWriter("MemoryAdmin");
            Logger.Logger.AddLogWriter(logWriter);
            Logger.Logger.Debug("WinAgentImpl.Init()");
            // The counter is created once and shared; calling Init again keeps the existing
            // counter.
            if (m_performanceCounter == null)
            {
                try
                {
                    m_performanceCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                }
                catch (Exception e)
                {
                    // If the counter can't be created, it stays null and getCPUUsage reports 0
                    // instead of failing.
                    Logger.Logger.IgnoreError(e);
                    m_performanceCounter = null;
                }
            }           
        }   

        public static void DeInit()
        {
            Logger.Logger.Debug("WinAgentImpl.DeInit()");
            // Nulling the field after disposal makes a second DeInit do nothing.
            if (m_performanceCounter != null)
            {
                m_performanceCounter.Dispose();
                m_performanceCounter = null;
            }
        }
        
        /// <summary>
        /// Returns total processor time in percent across all CPUs, or 0 when no counter exists.
        /// Each call blocks for about half a second.
        /// </summary>
        private static float getCPUUsage()
        {
            if (m_performanceCounter != null)
            {
                /* PerformanceCounter.NextValue() needs two interation without any paussing
                 * therefore we inserted sleeping */
                m_performanceCounter.NextValue();
                System.Threading.Thread.Sleep(500);
                return m_performanceCounter.NextValue();
            }
            return 0;
        }


        /// <summary>
        /// Any failure in the WMI query is swallowed, and the OS is then reported as 32bit.
        /// </summary>
        private static string BitOS()
        {
            bool is64bit = false;
            try
            {
                is64bit = Is64BitOS(".", null, null, null);
            }
            catch (Exception)
            {
                // noop
            }
            return is64bit ? "64bit" : "32bit";
        }

        /// <summary>
        /// Asks WMI for the address width of each processor on the given machine; a null or empty
        /// name means the local machine.
        /// </summary>
        public static bool Is64BitOS(string machineName, string domain, string userName, string password)
        {
            ConnectionOptions options = null;

            // Credentials are attached only when a user name is given; otherwise the connection
            // uses the caller's own identity.
            if (!String.IsNullOrEmpty(userName))
            {
                options = new ConnectionOptions();
                options.Username = userName;
                options.Password = password;
                options.Authority = "NTLMDOMAIN:" + domain;
            }

            // Builds a path such as \\.\root\cimv2 or \\server\root\cimv2. Connect throws if the
            // namespace can't be reached, and BitOS catches that.
            ManagementScope scope = new ManagementScope(@"\\" + (String.IsNullOrEmpty(machineName) ? "." : machineName) + @"\root\cimv2", options);
            scope.Connect();
            ObjectQuery cpuquery = new ObjectQuery("SELECT AddressWidth FROM Win32_Processor");


            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, cpuquery))
            using (ManagementObjectCollection coll = searcher.Get())
            {
                // A single processor with a 64-bit address width is enough to report a 64-bit OS; no
                // rows gives false.
                foreach (ManagementObject mo in coll)
                {
                    if (mo["AddressWidth"].ToString() == "64")
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Produces one line of XML: a scout-result element with a detected-panel element for each
        /// detected platform, followed by os-info and an empty remote-fs element. If anything
        /// outside the per-platform loop fails, the error goes to Msc.HandleException, and if that
        /// returns, the method returns null.
        /// </summary>
        public override string GetHostInfo()
        {
            try
            {
                ArrayList platforms = new ArrayList();
                MigratorPlatformsManager.GetMigratorPlatforms(platforms);
                // The UTF-8 declaration is written by hand and the writer is told to omit its own,
                // because an XmlWriter over a StringBuilder would otherwise declare UTF-16.
                System.Text.StringBuilder sb = new System.Text.StringBuilder(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
                settings.Encoding = Encoding.UTF8;
                settings.Indent = false; // no line feeds needed
                settings.OmitXmlDeclaration = true;
                using (System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(sb, settings))
                {
                    xmlWriter.WriteStartDocument();
                    xmlWriter.WriteStartElement("scout-result");
                    foreach (IMigratorPlatform platform in platforms)
                    {
                        try
                        {
                            IConfigurablePlatform configurable = platform as IConfigurablePlatform;
                            // Each configurable platform receives its own entry from the
                            // all-platforms table before detection runs. A missing entry gives
                            // null through the Hashtable indexer.
                            if (configurable != null && m_allPlatfomsConfig != null) {
                                configurable.SetPlatformConfig(m_sesionKey, (string)m_allPlatfomsConfig[platform.PlatformID]);
                            }
                            if (platform.PlatformDetected)
                            {

                                xmlWriter.WriteStartElement("detected-panel");
                                xmlWriter.WriteAttributeString("agent", platform.PlatformID);
                                xmlWriter.WriteAttributeString("name", platform.PlatformName);
                                xmlWriter.WriteEndElement();
                            }
                                
                        }
                        catch (Exception e)
                        {
                            // A failing platform is logged and skipped, so the rest of the report
                            // is still produced.
                            Logger.Logger.IgnoreError(e);
                        }
                    }

                    xmlWriter.WriteStartElement("os-info");
                    // Gives the OSVersion text followed by 64bit or 32bit.
                    xmlWriter.WriteAttributeString("os", Environment.OSVersion.ToString() + " " +BitOS());
                    // Invariant culture keeps a dot as the decimal separator, as in 12.50,
                    // whatever the server's locale. Sampling adds a half-second delay.
                    String loadAvg = getCPUUsage().ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                    xmlWriter.WriteAttributeString("loadavg", loadAvg);

                    xmlWriter.WriteEndElement(); // os-info
                    xmlWriter.WriteStartElement("remote-fs");
                    xmlWriter.WriteEndElement(); // remote-fs 
                    xmlWriter.WriteEndElement(); // scout-result;
                    xmlWriter.WriteEndDocument();
                }
                return sb.ToString();
            }
            catch (Exception exc)
            {
                Msc.HandleException(exc, true, true);
            }
            return null;
        }

        public override bool CheckConnection()
        {
            // Returns true without performing any check.
            return true;
        }


        #region IScoutBase implementation
        public override void InitializeScout(MigrationParameters scoutConfig)
        {
            // The base stores the selected config; the all-platforms table and session key are
            // then taken when present. Setting the key here bypasses the conflict check in
            // OpenSession.
            base.InitializeScout(scoutConfig);
                if (scoutConfig.IsAllPlatformsConfigExists)
                    m_allPlatfomsConfig = scoutConfig.AllPlatformsConfig;
                if (scoutConfig.IsSessionKeyExists)
                    m_sesionKey = scoutConfig.SessionKey;
        }


        /// <summary>
        /// Returns this object rather than the platform agent, so callers keep going through the
        /// wrapper that guards and forwards each call. If the lookup throws, the error goes to
        /// HandleException and m_agent keeps its previous value.
        /// </summary>
        public override IAgent SelectAgent(string platformID)
        {
            try
            {
                    m_agent = getPlatformAgent(platformID);
            }
            catch (Exception exc)
            {
                Msc.HandleException(exc, true, true);
            }
            return this;
        }



        public override LogData[] ExtractLogText(LogCategory category)
        {
            // An unknown category returns null, while a missing memory writer returns an empty
            // array.
            LogData[] result = null;
            switch (category)
            {
                case LogCategory.Trace:
                    result = ExtractFromMemoryLogWriter("MemoryTrace");
                    break;
                case LogCategory.Admin: 
                    result = ExtractFromMemoryLogWriter("MemoryAdmin");
                    break;
                default:
                    break;
            }
            return result;
        }

        public override void OpenSession(Guid sessionKey)
        {
            // The first key opens the session, and repeating the same key does nothing. A
            // different key while a session is open throws WinAgentAlreadyUsedException. Because
            // the key is static, this rule holds across all instances.
            lock (m_sessionLock)
            {
                if (m_sesionKey == Guid.Empty)
                {
                    Logger.Logger.Debug(WALocalization.GetString("MSG_OPEN_SESSION_KEY", sessionKey));
                    m_sesionKey = sessionKey;
                }
                else if (m_sesionKey != sessionKey)
                {
                    throw new WinAgentAlreadyUsedException();
                }
            }
        }
        

        public override void EndSession(Guid sessionKey)
        {
            // Clears the session whatever key is passed.
            Logger.Logger.Debug(WALocalization.GetString("MSG_CLOSE_SESSION_KEY", sessionKey));
            m_sesionKey = Guid.Empty;
        }

        public override void RemoveDumpStorage(DumpDescription dumpDesc)
        {
            // Rejects any directory that is not strictly inside the dump base, including the base
            // itself, before deleting recursively. The base is looked up without creating it.
            if (!isInsideDirectory(getDumpBaseDirectory(false), dumpDesc.m_RemoteNativeDumpDirectory))
                throw new ArgumentException("Dump directory is outside of the dump storage folder");
            FileUtils.RemoveDirectory(dumpDesc.m_RemoteNativeDumpDirectory, true);
            Logger.Logger.Debug(String.Format("{0} removed", dumpDesc.m_RemoteNativeDumpDirectory));
        }
        #endregion

        #region IAgent implementation

        public bool Initialize(MigrationParameters param)
        {
            bool result = false;
            try
            {
                checkAgentDeployed();
                result = m_agent.Initialize(param);
            }
            catch (Exception exc)
            {
                Msc.HandleException(exc, true, true);
            }
            return result;
        }

        public DumpDescription PrepareDump(DumpDescription dumpDesc, String accountsInfo)
        {
            DumpDescription result = null;

            try
            {
                checkAgentDeployed();
                // The unique dump folder is set on dumpDesc before delegating, so the platform
                // agent writes there. The files it produced are then listed into RemoteFileList.
                setDumpDirectory(dumpDesc);
                result = m_agent.PrepareDump(dumpDesc, accountsInfo);
                registerDumpFiles(result);
            }
            catch (Exception exc)
            {
                Msc.HandleException(exc, true, true);
            }
            return result;
        }

        #region IAgent Members


        public string PlatformID
        {
            get
            {
                try
                {
                    checkAgentDeployed();
                    return m_agent.PlatformID;
               }
                catch (Exception exc)
                {
                    Msc.HandleException(exc, true, true);
                }
                return null;
            }
        }

        public Version AgentVersion
        {
            get
            {

                try
                {
                    checkAgentDeployed();
                    return m_agent.AgentVersion;
                
                }
                catch (Exception exc)
                {
                    Msc.HandleException(exc, true, true);
                }
                return null;

            }
        }

        public DumpDescription InitializeDump(DumpDescription dumpDesc)
        {
            try
            {
                checkAgentDeployed();
                return m_agent.InitializeDump(dumpDesc);
                
            }
            catch (Exception exc)
            {
                Msc.HandleException(exc, true, true);
            }
            return null;
        }

        public string GetQuickInfoXml()
        {
            try
            {
                checkAgentDeployed();
                return m_agent.GetQuickInfoXml();

            }
            catch (Exception exc)
            {
                Msc.HandleException(exc, true, true);
            }
            return null;
        }

        public AgentStatus Status
        {
            get
            {
                try
                {
                    checkAgentDeployed();
                }
                catch (Exception exc)
                {
                    Msc.HandleException(exc, true, true);
                }
                return m_agent.Status;
                
            }
        }


        public string GetIPAddressesXml(string selectedAccounts)
        {
            try
            {
                checkAgentDeployed();
                return m_agent.GetIPAddressesXml(selectedAccounts);

            }
            catch (Exception exc)
            {
                Msc.HandleException(exc, true, true);
            }
            return null;

        }
        #endregion
        #endregion
        #region MarshalByRefObject options
        public override object InitializeLifetimeService()
        {
            // Returning null gives the remoting lease an infinite lifetime, so the object is not
            // released while clients still hold a proxy.
            return null; // lifetime service disabled
        }
        #endregion


        #region helper methods
        private LogData[] ExtractFromMemoryLogWriter(string memoryLogName)
        {
            MemoryLogWriter memoryLog = (MemoryLogWriter)Logger.Logger.GetLogWriter(memoryLogName);
            if (memoryLog != null)
            {
                return (memoryLog.ExtractAll());
            }
            return new LogData[] { };
        }
        /// <summary>
        /// Gets the base folder, creating a configured one if needed, and sets a fresh unique
        /// subfolder path on the description.
        /// </summary>
        private void setDumpDirectory(DumpDescription dumpDesc)
        {
            String defDumpDir = getDumpBaseDirectory(true);
            dumpDesc.m_RemoteNativeDumpDirectory = getUniqueDumpDirectory(defDumpDir);
            Logger.Logger.Debug("Dump directory", dumpDesc.m_RemoteNativeDumpDirectory);
        }
        private static bool isInsideDirectory(string baseDirectory, string path)
        {
            // Empty input on either side returns false.
            if (String.IsNullOrEmpty(baseDirectory) || String.IsNullOrEmpty(path))
                return false;
            // Both paths are made absolute and compared case-insensitively. The base gets exactly
            // one trailing separator, so C:\dumps2 does not count as inside C:\dumps. The base
            // itself, C:\dumps, is shorter than C:\dumps\ and is rejected.
            string fullBase = System.IO.Path.GetFullPath(baseDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                + System.IO.Path.DirectorySeparatorChar;
            string fullPath = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            return fullPath.Length >= fullBase.Length
                && fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
        private static string getDumpBaseDirectory(bool create)
        {
            // The default is PMMtemp\migrator backup/ under the root of the temp drive, for
            // example C:\PMMtemp\migrator backup/.
            String defPath = System.IO.Path.Combine(System.IO.Path.GetPathRoot(System.IO.Path.GetTempPath()), "PMMtemp");
            String defDumpDir = System.IO.Path.Combine(defPath, "migrator backup/");
            String agentConfig = System.AppDomain.CurrentDomain.GetData("DumpDirectory") as String;
            // The AppDomain value set by Init(string) takes precedence over the DumpDirectory app
            // setting. An empty AppDomain value does not fall back to the app setting and leaves
            // the default in place.
            if (agentConfig == null)
                agentConfig = System.Configuration.ConfigurationManager.AppSettings["DumpDirectory"];
            if (agentConfig != null && agentConfig != String.Empty)
            {
                try
                {
                    // Only a rooted path replaces the default; a relative value is ignored. Only
                    // this configured folder is ever created here.
                    if (System.IO.Path.IsPathRooted(agentConfig))
                    { // full path
                        defDumpDir = agentConfig;
                        if (create && !System.IO.Directory.Exists(defDumpDir))
                            System.IO.Directory.CreateDirectory(defDumpDir);

                    }
                }
                catch (Exception e)
                {
                    // Creation errors are logged and ignored, and the configured path is still
                    // returned.
                    Logger.Logger.IgnoreError(e);
                }
            }
            return defDumpDir;
        }
        /// <summary>
        /// Names the folder after the current hour as yyyy_MM_dd_HH. If the base exists, the
        /// highest [n] among folders from the same hour is found and n+1 is appended. With [1] and
        /// [3] present, the new name ends in [4]; with none present, it ends in [1]. If the base
        /// does not exist, no number is added.
        /// </summary>
        private string getUniqueDumpDirectory(string dumpDirectory)
        {
            StringBuilder dd = new StringBuilder(DateTime.Now.ToString("yyyy_MM_dd_HH"));
            if (System.IO.Directory.Exists(dumpDirectory))
            {

                DirectoryInfo dir = new DirectoryInfo(dumpDirectory);
                DirectoryInfo[] subDirs = dir.GetDirectories(dd.ToString() + "*");
                int maxNum = 0;
                foreach (DirectoryInfo sd in subDirs)
                {
                    int beginning, ending;
                    string dname = sd.Name;
                    beginning = dname.IndexOf('[');
                    ending = dname.IndexOf(']');
                    try
                    {
                        // A name without a well-formed [n] makes Substring or int.Parse throw;
                        // such names are logged and skipped.
                        if (maxNum < int.Parse(dname.Substring(beginning + 1, ending - beginning - 1)))
                            maxNum = int.Parse(dname.Substring(beginning + 1, ending - beginning - 1));
                    }
                    catch (Exception e)
                    {
                        Logger.Logger.IgnoreError(e);
                    }
                }

                dd.AppendFormat("[{0}]", maxNum + 1);
            }
            return System.IO.Path.Combine(dumpDirectory, dd.ToString());
        }

        /// <summary>
        /// Runs after the base has applied the selected config. Only when no config was selected
        /// does it apply this platform's entry from the all-platforms table, or null, so this
        /// second call replaces the base's null.
        /// </summary>
        protected override void setPlatformConfig(string platformID, IConfigurablePlatform configurablePlatform)
        {
            if (platformID == null)
                throw new ArgumentNullException("platformID");
            if (platformID == string.Empty)
                throw new ArgumentException("platformID is empty string");
            if (configurablePlatform == null)
                throw new ArgumentNullException("configurablePlatform");
            base.setPlatformConfig(platformID, configurablePlatform);
            if (m_selectedPlatfomConfig == null)
            { // do not set any platform config using m_allPlatfomsConfig because
              // in the base class it uses m_selectedPlatfomConfig
                if (m_allPlatfomsConfig != null && m_allPlatfomsConfig.ContainsKey(platformID))
                {
                    configurablePlatform.SetPlatformConfig(
                            m_sesionKey,
                            (string)m_allPlatfomsConfig[platformID]);
                }
                else
                {
                    configurablePlatform.SetPlatformConfig(m_sesionKey, null);
                }
            }
        }

        protected override Guid getSessionKey()
        {
            // Returns the shared static key, so every instance and every platform call sees the
            // same session.
            return m_sesionKey;
        }


        /// <summary>
        /// Lists every file under the dump folder, including subfolders, as paths relative to that
        /// folder.
        /// </summary>
        private static void registerDumpFiles(DumpDescription dumpDesc)
        {
            // dir listing
            List<string> flist = new List<string>();
            foreach (String fp in System.IO.Directory.GetFiles(dumpDesc.m_RemoteNativeDumpDirectory, "*.*", System.IO.SearchOption.AllDirectories))
            {
                flist.Add(FileUtils.ReletivePath(dumpDesc.m_RemoteNativeDumpDirectory, fp));
            }
            dumpDesc.RemoteFileList = flist;
        }
        #endregion

        #region private members
        /// <summary>
        /// Platform agent chosen by SelectAgent; null until then.
        /// </summary>
        private IAgent m_agent;
        /// <summary>
        /// Static, so all instances share one session; Guid.Empty means no session is open.
        /// </summary>
        private static Guid m_sesionKey;
        /// <summary>
        /// Guards the check and set of m_sesionKey in OpenSession.
        /// </summary>
        private static readonly object m_sessionLock = new object();
        /// <summary>
        /// Config strings keyed by platform ID, set by InitializeScout.
        /// </summary>
        private Hashtable m_allPlatfomsConfig;
        private static PerformanceCounter m_performanceCounter;
        #endregion


        static WinAgentImpl() {
            // Starts with no open session.
            m_sesionKey = Guid.Empty;        }
    }
}
