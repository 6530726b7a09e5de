/*
 * Folders the migrator works with. WorkDirectory is set by the program that starts (its own
 * folder); platforms and locale files lie beside it. The install folders come from the
 * application settings of the same names.
 */
using System;
using System.Configuration;
using System.IO;

namespace ForeignMigratorCore
{
    public class MigratorConfig
    {
        public static string WorkDirectory = null;

        public static string PlatformsDirectory
        {
            get { return WorkDirectory; }
        }

        public static string LocaleDirectory
        {
            get { return WorkDirectory == null ? null : Path.Combine(WorkDirectory, "locale"); }
        }

        public static string ZalnotorInstallDir
        {
            get { return ConfigurationManager.AppSettings["ZalnotorInstallDir"]; }
        }

        public static string ZalnotorBinDir
        {
            get { return ZalnotorInstallDir == null ? null : Path.Combine(ZalnotorInstallDir, "bin"); }
        }

        /// <summary>
        /// Throws when the setting is missing; PMMSafeInstallDir gives null instead.
        /// </summary>
        public static string PMMInstallDir
        {
            get
            {
                string dir = PMMSafeInstallDir;
                if (dir == null)
                    throw new MigratorException("The 'PMMInstallDir' setting is not given");
                return dir;
            }
        }

        public static string PMMSafeInstallDir
        {
            get { return ConfigurationManager.AppSettings["PMMInstallDir"]; }
        }
    }
}
