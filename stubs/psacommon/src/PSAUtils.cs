/*
 * STAND-IN (stubs/): the panel's own library admin\bin\psacommon.dll is not part of this program.
 * This small replacement gives the members the migrator calls: the installed panel version and
 * edition, read from the panel's registry key (values PRODUCT_VERSION and PRODUCT_EDITION, which a
 * setup script or test writes), and the version checks built on them.
 */
using System;
using Microsoft.Win32;

namespace psacommon
{
    public static class PSAUtils
    {
        private const string ConfigKey = @"SOFTWARE\ZALNOTOR\PSA Config\Config";

        private static string readConfig(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ConfigKey))
            {
                return key == null ? null : key.GetValue(name) as string;
            }
        }

        /// <summary>Installed panel version, or null when the panel is absent.</summary>
        public static Version getPSAVersion()
        {
            string version = readConfig("PRODUCT_VERSION");
            Version result;
            return version != null && Version.TryParse(version.Trim(), out result) ? result : null;
        }

        /// <summary>True for the small business edition of the panel.</summary>
        public static bool IsSmb
        {
            get { return string.Equals(readConfig("PRODUCT_EDITION"), "smb", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>True when the standard panel of one of the given major.minor versions is installed.</summary>
        public static bool CheckPanelVersions(params Version[] versions)
        {
            return !IsSmb && matches(versions);
        }

        /// <summary>True when the small business panel of one of the given major.minor versions is installed.</summary>
        public static bool CheckSmbVersions(params Version[] versions)
        {
            return IsSmb && matches(versions);
        }

        private static bool matches(Version[] versions)
        {
            Version installed = getPSAVersion();
            if (installed == null)
                return false;
            foreach (Version v in versions)
            {
                if (v.Major == installed.Major && v.Minor == installed.Minor)
                    return true;
            }
            return false;
        }
    }
}
