/*
 * Runs an executable hidden, with stdout and stderr redirected, blocks until it exits and hands
 * back the exit code and the full text of both streams. prepareProcess builds the unstarted
 * Process that this relies on.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ForeignMigratorCore
{
    public class ProcessHelper
    {
        /// <summary>
        /// A null or empty fileName throws. Any other failure, such as a missing executable, is
        /// logged and reported as exitCode -1 with null stdOut and stdErr.
        /// </summary>
        public static void SyncExecuteSlientCommand(string fileName, string args, out int exitCode, out string stdOut, out string stdErr)
        {
            if (fileName == null || fileName == String.Empty)
            {
                throw new ArgumentException("fileName");
            }
            try
            {
                using (Process process = prepareProcess(fileName, args, true, true))
                {
                    process.Start();
                    // Both pipes are drained while the child runs, so a child filling one of them
                    // is not left waiting for a reader.
                    Task<string> stdErrReader = process.StandardError.ReadToEndAsync();
                    stdOut = process.StandardOutput.ReadToEnd();
                    stdErr = stdErrReader.Result;
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            catch (Exception e)
            {
                Logger.Logger.IgnoreError(e);

                exitCode = -1;
                stdErr = null;
                stdOut = null;
            }
        }

        private static Process prepareProcess(string fileName, string args, bool bRedirectstdout, bool bRedirectstderr)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = fileName;
            startInfo.Arguments = args;
            // Redirecting the streams requires UseShellExecute to be false. CreateNoWindow keeps a
            // console window from appearing.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = bRedirectstdout;
            startInfo.RedirectStandardError = bRedirectstderr;
            startInfo.CreateNoWindow = true;

            Process process = new Process();
            process.StartInfo = startInfo;

            return process;

        }
    }
}
