/*
 * Finds the panel's installation directory through a registry value and reads the product version
 * by loading a library from that directory and calling its static version method by reflection.
 * InitBackup and getPSAVersion both depend on getPSAInstallDir, and getPSABUVersion builds on
 * getPSAVersion. Most failures are logged and returned as null instead of being thrown.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using ForeignMigratorCore.Logger;

namespace DraveVio
{
    /// <summary>
    /// PsaUtils class provides utilities to access Zalnotor Server
    /// </summary>
    public static class PsaUtils
    {
        /// <summary>
        /// Core method to initialize Agent
        /// </summary>
        public static bool InitBackup()
        {
		    // True only when the registry key exists and holds the install directory value; it
		    // does not check that the directory exists.
		    return null != getPSAInstallDir();
        }	

        /// <summary>
        /// Returns the PSA root installation directory
        /// </summary>
        public static string getPSAInstallDir()
        {
            // A missing key makes OpenSubKey return null, and the using block disposes the key on
            // every return path.
            using (RegistryKey psaRegKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZALNOTOR\PSA Config\Config"))
            {
                if (psaRegKey == null)
                    return null;

                try
                {
                    // GetValue returns null when the value is absent; a value that is not a string
                    // fails the cast, and the catch below turns that into null.
                    return (string)psaRegKey.GetValue("PRODUCT_ROOT_D");
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the PSA product version
        /// </summary>
        public static Version getPSAVersion()
        {
            string psaInstallDir = getPSAInstallDir();
            if (psaInstallDir == null)
            {
                Logger.Info("Zalnotor not detected");
                return null;
            }

            // The library path is relative to the install directory, e.g. a root of C:\panel gives
            // C:\panel\admin\bin\psacommon.dll.
            string psaCommon = Path.Combine(psaInstallDir, @"admin\bin\psacommon.dll");
            Assembly psaCommonAsm = null;

            try
            {
                // LoadFrom loads the library into the running process, and it stays loaded after
                // this method returns.
                psaCommonAsm = Assembly.LoadFrom(psaCommon);
                Type psaUtilsType = psaCommonAsm.GetType("psacommon.PSAUtils");
                if (psaUtilsType == null)
                {
                    Logger.Info(">>>Zalnotor not detected<<<");
                    return null;
                }

                // Null target and null arguments call a public static parameterless method named
                // getPSAVersion on the loaded type.
                object psaObject = psaUtilsType.InvokeMember("getPSAVersion",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, null);
                if (psaObject == null)
                {
                        Logger.Info(">>>Zalnotor not detected<<<");
                    return null;
                }

                // Checks the exact runtime type so the cast below cannot throw.
                if (psaObject.GetType().FullName != "System.Version")
                {
                        Logger.Info(">>>Zalnotor not detected<<<");
                    return null;
                }

                Version psaVersion = (Version)psaObject;
                Logger.Info(string.Format(">>>Detected Zalnotor version ({0})<<<", psaVersion));
                return psaVersion;
            }
            catch (Exception)
            {
                // A missing file, a failed load or an exception thrown inside the invoked method
                // all end here as null.
                Logger.Info(">>>Zalnotor not detected<<<");
                return null;
            }
        }

        public static Version getPSABUVersion()
        {
            Version psaVersion = getPSAVersion();
            if (psaVersion == null)
                return null;
            Version psaVersionMajor = new Version(psaVersion.Major, psaVersion.Minor);
            Logger.Info(string.Format("getPSABUVersion: ({0})", psaVersionMajor));
            return psaVersionMajor;
        }
    }
}
