using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using MySqlConnector;
using Xunit;

namespace Tests.MailBackup
{
    // The jobs of PSAMailbackup.exe, run as a user runs it (mono bin/PSAMailbackup.exe ...), against
    // the local Dovecot (IMAP4 on loopback) and MariaDB started by stubs/services.sh.
    public class MailBackupTests : IDisposable
    {
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "mailbackup-" + Guid.NewGuid().ToString("N"));
        private readonly string m_domain = "d" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".test";

        public MailBackupTests()
        {
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            var run = Run(null, "--help");
            Assert.Equal(255, run.Item1);
            Assert.Contains("--dump=<path_to_dump>", run.Item2);
        }

        [Fact]
        public void RefusesMissingOrNonEmptyDumpDirectory()
        {
            var run = Run(null, "--account-file=none.xml");
            Assert.Equal(255, run.Item1);
            Assert.Contains("Dump directory is not given!", run.Item2);

            write("old.txt", "x");
            run = Run(null, "--dump=" + m_dir);
            Assert.Equal(255, run.Item1);
            Assert.Contains("must be empty", run.Item2);
        }

        [Fact]
        public void WritesLogsToLogPathAndFormatsOutput()
        {
            string logs = Path.Combine(m_dir, "logs");
            var run = Run(null, "--logpath=" + logs, "--formatoutput", "--account-file=none.xml");

            Assert.True(File.Exists(Path.Combine(logs, "PSAMail.log")));
            Assert.True(File.Exists(Path.Combine(logs, "PSAMail.tech.log")));
            Assert.Contains("Error:Dump directory is not given!\n.\n", run.Item2);
        }

        [Fact]
        public void ExitsWithTheParentProcess()
        {
            using (Process parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            {
                Process backup = start("--dump=" + Path.Combine(m_dir, "dump"), "--pid=" + parent.Id);
                Thread.Sleep(3000);
                Assert.False(backup.HasExited);
                parent.Kill();
                Assert.True(backup.WaitForExit(30000));
            }
        }

        private string write(string name, string text)
        {
            string path = Path.Combine(m_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        internal static Process start(params string[] args)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            ProcessStartInfo info = new ProcessStartInfo("mono", "PSAMailbackup.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = bin,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        /// <summary>Runs the program to its end: exit code and standard output.</summary>
        internal static Tuple<int, string> Run(string stdin, params string[] args)
        {
            using (Process p = start(args))
            {
                if (stdin != null)
                    p.StandardInput.Write(stdin);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                return Tuple.Create(p.ExitCode, output);
            }
        }
    }
}
