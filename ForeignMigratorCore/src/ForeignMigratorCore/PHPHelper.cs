/*
 * Works out the installed PHP version from a file path. For a .dll it reads the file's
 * ProductVersion and falls back to a fixed table of file names. For a .exe it runs the interpreter
 * with "-v" through ProcessHelper and parses the first "PHP x.y.z " token of its output. Argument
 * checks throw, but every other failure is logged through Logger.IgnoreError and turns into a null
 * result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace ForeignMigratorCore
{
    public class PHPHelper
    {
        /// <summary>
        /// Throws only for a null, empty or missing path. Any extension other than .dll or .exe
        /// returns null, and any exception raised while detecting the version is swallowed and also
        /// returns null.
        /// </summary>
        public static Version GetPHPVersion(string extensionPath)
        {
            Version phpVersion;

            if (extensionPath == null)
            {
                throw new ArgumentNullException("extensionPath");
            }
            if (extensionPath == String.Empty)
            {
                throw new ArgumentException("extensionPath");
            }
            if (FileUtils.IsFileExists(extensionPath) == false)
            {
                throw new FileNotFoundException(extensionPath);
            }
            try
            {
                // ToLower lets "PHP5TS.DLL" and "php.EXE" match the lowercase cases.
                switch (Path.GetExtension(extensionPath).ToLower())
                {
                    case ".dll":
                        phpVersion = getPHPVersionFromDLL(extensionPath);
                        break;
                    case ".exe":
                        phpVersion = getPHPVersionFromExe(extensionPath);
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception e)
            {
                Logger.Logger.IgnoreError(e);
                return null;
            }
            return phpVersion;
        }

        private static Version getPHPVersionFromDLL(string phpDllPath)
        {
            // Test if phpDllPath param is valid
            if (phpDllPath == null
                || phpDllPath == String.Empty
                || FileUtils.IsFileExists(phpDllPath) == false)
            {
                return null;
            }
            FileVersionInfo phpVersionInfo = FileVersionInfo.GetVersionInfo(phpDllPath);
            // Without a ProductVersion string the version can only be inferred from the file name.
            if (phpVersionInfo.ProductVersion == null
                || phpVersionInfo.ProductVersion == null)
            {
                return getPHPVersionFromDLLName(Path.GetFileName(phpDllPath));
            }
            try
            {
                // The Version constructor needs a dotted numeric form such as "5.2.17". A value
                // with a suffix, for example "5.2.17-dev", throws, and the code falls back to the
                // file-name table.
                return new Version(phpVersionInfo.ProductVersion);
            }
            catch (Exception e)
            {
                Logger.Logger.IgnoreError(e);
                return getPHPVersionFromDLLName(Path.GetFileName(phpDllPath));
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so only those two names give a result, and only
        /// the major version with minor 0. "PHP5ISAPI.DLL" returns null.
        /// </summary>
        private static Version getPHPVersionFromDLLName(string phpDLLFilename)
        {
            switch (phpDLLFilename)
            {
                case "php4isapi.dll":
                    return new Version(4, 0);
                case "php5isapi.dll":
                    return new Version(5, 0);
                default:
                    break;
            }
            return null;
        }

        private static Version getPHPVersionFromExe(string phpExePath)
        {
            // Test if phpExePath param is valid
            if (phpExePath == null
                || phpExePath == String.Empty
                || FileUtils.IsFileExists(phpExePath) == false)
            {
                return null;
            }
            int exitCode;
            string stdout, stderr;
            // The exit code and stderr are ignored. stdout comes back null when the helper fails
            // to start or run the process.
            ProcessHelper.SyncExecuteSlientCommand(phpExePath, "-v", out exitCode, out stdout, out stderr);
            if (stdout == null || stdout == String.Empty)
            {
                return null;
            }
            return getPhpVersionFromPhpExeResult(stdout);
        }

        private static Version getPhpVersionFromPhpExeResult(string phpResult)
        {
            // For output "PHP 5.3.28 (cli) (built: ...)" the group captures "5.3.28". A space must
            // follow the number; with no match the group has no captures and null is returned.
            Match match = Regex.Match(phpResult, "PHP (?<PHP>[\\d\\.]+) .*");
            Group phpVersions = match.Groups["PHP"];
            if (phpVersions == null || phpVersions.Captures.Count == 0)
            {
                return null;
            }
            Capture capture = phpVersions.Captures[0];
            try
            {
                // A capture with a single component, such as "7" from "PHP 7 ", is rejected by
                // Version and yields null.
                return new Version(capture.Value);
            }
            catch (Exception e)
            {
                Logger.Logger.IgnoreError(e);
            }
            return null;
        }
    }
}
