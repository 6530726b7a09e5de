/*
 * Panel facts the backup code needs: the installed panel version, read from the panel's registry
 * key (value PRODUCT_VERSION, null when the panel is absent), and the folder that holds this
 * library and the plug-ins beside it.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace psabackupcommon
{
    public static class Config
    {
        public const string PanelConfigKey = @"SOFTWARE\ZALNOTOR\PSA Config\Config";

        public static string WorkDirectory
        {
            get { return Path.GetDirectoryName(typeof(Config).Assembly.Location); }
        }

        public static Version getPSAVersion()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PanelConfigKey))
            {
                string version = key == null ? null : key.GetValue("PRODUCT_VERSION") as string;
                return version == null ? null : new Version(version);
            }
        }
    }
}
