/*
 * Discovers migration platform plug-ins by scanning a configured directory and its immediate
 * subdirectories for assemblies whose file names end in the platform suffix. It creates an
 * instance of each concrete type there that implements IMigratorPlatform. Results go into two
 * static tables keyed by platform id, one holding the instance and one holding the folder it came
 * from. The public lookups normalize the requested id and run the scan lazily on first use; once
 * the map exists nothing here rescans, so the tables are reused for the rest of the process.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

namespace ForeignMigratorCore
{
    public class MigratorPlatformsManager
    {
        /// <summary>
        /// Public and settable from outside; when true before the first scan, single-agent
        /// platforms that don't implement ILocalMigratorPlatform are left out. Changing it after
        /// the scan has no effect because the tables are not rebuilt.
        /// </summary>
        public static bool       m_OnlyLocalPlatform      = false;
        public const  string     MigratorPlatformPostfix  = "MigratorPlatform";
        private static Hashtable m_platformMap            = null;
        private static Hashtable m_platformsLocation      = null;

        public static bool LocalMode
        {
            get
            {
                return m_OnlyLocalPlatform;
            }
        }

        /// <summary>
        /// Appends rather than replaces, so items already in the caller's list stay. A multi-agent
        /// platform is registered under each of its agent ids, so the same instance can appear more
        /// than once, and the returned count is the number of ids, not of distinct instances.
        /// </summary>
        public static int GetMigratorPlatforms(ArrayList platformList)
        {
            if (platformList == null)
                throw new ArgumentNullException("platformList");

            if (m_platformMap == null)
                InitMigratorPlatforms();

            foreach (DictionaryEntry platformInfo in m_platformMap)
                platformList.Add(platformInfo.Value);

            return m_platformMap.Count;
        }

        public static IMigratorPlatform GetPlatformByID(string platformID)
        {
            if (platformID == null || platformID == String.Empty)
                throw new ArgumentException("platformID");

            // The same conversion is applied to single-agent ids when they are registered, so both
            // sides are compared in one form.
            platformID = PlatformIDFormatConverter.TryConvertToXMLFormat(platformID, false);

            if (m_platformMap == null)
                InitMigratorPlatforms();

            // An unknown id gives null, not an exception.
            return m_platformMap[platformID] as IMigratorPlatform;
        }

        /// <summary>
        /// Returns the folder where the platform's assembly was found, either a subdirectory or the
        /// platforms directory itself, or null for an unknown id.
        /// </summary>
        public static string GetPlatformDirectoryByID(string platformID)
        {
            if (platformID == null || platformID == String.Empty)
                throw new ArgumentException("platformID");

            platformID = PlatformIDFormatConverter.TryConvertToXMLFormat(platformID, false);

            if (m_platformMap == null)
                InitMigratorPlatforms();

            if (m_platformsLocation.ContainsKey(platformID))
                return (string)m_platformsLocation[platformID];

            return null;
        }

        private static void InitMigratorPlatforms()
        {
            string platformsDir = MigratorConfig.PlatformsDirectory;
            // Thrown before the tables are created, so m_platformMap stays null and the next
            // lookup tries the scan again.
            if (platformsDir == null)
                throw new InvalidOperationException("Migrator configuration does not initialized");

            if (m_platformMap == null)
            {
                m_platformMap       = new Hashtable();
                m_platformsLocation = new Hashtable();
            }
            else
            {
                m_platformMap.Clear();
                m_platformsLocation.Clear();
            }

            // A missing directory leaves the tables empty but non-null, so the scan is not retried
            // and every lookup then finds nothing.
            if (!Directory.Exists(platformsDir))
                return;

            string platformFilePattern = String.Format("*{0}.dll", MigratorPlatformPostfix);
            // Only one level of subdirectories is searched, and the root itself is scanned after
            // them.
            List<string> directories = new List<string>(Directory.GetDirectories(platformsDir));
            directories.Add(platformsDir);
            foreach (string directory in directories)
            {
                string[] files = Directory.GetFiles(directory, platformFilePattern);
                foreach (string file in files)
                {
                    Assembly assembly = null;
                    try
                    {
                        // Only files the runtime rejects as invalid assembly images are skipped;
                        // any other load error propagates out of the scan.
                        assembly = AppDomain.CurrentDomain.Load(AssemblyName.GetAssemblyName(file));
                    }
                    catch (BadImageFormatException e)
                    {
                        Logger.Logger.Debug(String.Format("Skip assembly file ({0}): {1}", file, e.Message));
                        continue;
                    }

                    if (null == assembly)
                        continue;

                    foreach (Type platformType in assembly.GetTypes())
                    {
                        // Matched by interface name only, so any interface with this simple name
                        // qualifies, whatever its namespace.
                        if (null == platformType.GetInterface("IMigratorPlatform"))
                            continue;

                        // Open generic types cannot be instantiated, so they are skipped.
                        if (platformType.ContainsGenericParameters)
                            continue;

                        IMigratorPlatform platform = null;

                        try
                        {
                            // Needs a public parameterless constructor; types without one, and
                            // abstract types, raise a MemberAccessException and are skipped.
                            platform = Activator.CreateInstance(platformType) as IMigratorPlatform;
                        }
                        catch (MemberAccessException)
                        {
                            continue;
                        }

                        // A type whose same-named interface is not this IMigratorPlatform is skipped.
                        if (null == platform)
                            continue;

                        // Each agent id gets the same instance and the same directory. Unlike the
                        // single-agent branch, the ids are not converted, the local-only filter is
                        // not applied, and a repeated id makes Hashtable.Add throw
                        // ArgumentException out of the scan.
                        if (platform is IMultiAgentMigratorPlatform)
                        {
                            foreach (string agentId in (platform as IMultiAgentMigratorPlatform).ImplementedAgents())
                            {
                                Logger.Logger.Debug(String.Format("Found platform Id:({0}) Type:({1}) Directory:({2})", agentId, platform, directory));
                                m_platformMap.Add(agentId, platform);
                                m_platformsLocation.Add(agentId, directory);
                            }
                        }
                        else
                        {
                            string platformID = PlatformIDFormatConverter.TryConvertToXMLFormat(platform.PlatformID, false);
                            // A platform is kept only if local-only mode is off or it implements
                            // ILocalMigratorPlatform. The first platform found for an id wins, and
                            // later ones with the same id are ignored without a log entry.
                            if ((m_OnlyLocalPlatform && platform != null && !(platform is ILocalMigratorPlatform)) == false)
                                if (!m_platformMap.ContainsKey(platformID))
                                {
                                    Logger.Logger.Debug(String.Format("Found platform Id:({0}) Type:({1}) Directory:({2})", platformID, platform, directory));
                                    m_platformMap.Add(platformID, platform);
                                    m_platformsLocation.Add(platformID, directory);
                                }
                        }
                    }
                }
            }
        }
    }
}
