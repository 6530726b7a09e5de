/*
 * Each fact gets a fresh work folder, created in the constructor and deleted in Dispose, plus a
 * random domain so mailboxes from earlier runs do not interfere. Run starts the program through
 * start, writes optional standard input, closes it, reads all output and waits for the exit. Facts
 * then check the exit code, the output text and the dump. assertMessages checks that a dump folder
 * holds exactly the expected messages, in file-name order, by inflating and deserializing each
 * .msg file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using MailMsgMigrMng;
using Xunit;

namespace Tests.MailBackup
{
    // The jobs of PSAMailbackup.exe, run as a user runs it (mono bin/PSAMailbackup.exe ...), against
    // the local Dovecot (IMAP4 on loopback) and MariaDB started by stubs/services.sh. Messages land in
    // <dump>/MailMigrator/<user@domain>/Msg1.msg, ...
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
            // Help ends with exit code 255, not 0, and the usage text names the --dump option.
            Assert.Equal(255, run.Item1);
            Assert.Contains("--dump=<path_to_dump>", run.Item2);
        }

        [Fact]
        public void RefusesMissingOrNonEmptyDumpDirectory()
        {
            // Without --dump the program stops with 255. Once write has put a file into the
            // folder, using that folder as the dump fails the same way because it is not empty.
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
            // Only the log files and the shape of the output are checked here, not the exit code.
            var run = Run(null, "--logpath=" + logs, "--formatoutput", "--account-file=none.xml");

            Assert.True(File.Exists(Path.Combine(logs, "PSAMail.log")));
            Assert.True(File.Exists(Path.Combine(logs, "PSAMail.tech.log")));
            // With --formatoutput an error is printed as "Error:" and the message, followed by a
            // line holding a single dot.
            Assert.Contains("Error:Dump directory is not given!\n.\n", run.Item2);
        }

        [Fact]
        public void ExitsWithTheParentProcess()
        {
            // A sleep process serves as the parent. Unlike Run, start leaves standard input
            // redirected and open, and the program must still be running after 3 seconds; once the
            // parent is killed it must exit within 30 seconds.
            using (Process parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            {
                Process backup = start("--dump=" + Path.Combine(m_dir, "dump"), "--pid=" + parent.Id);
                Thread.Sleep(3000);
                Assert.False(backup.HasExited);
                parent.Kill();
                Assert.True(backup.WaitForExit(30000));
            }
        }

        [Fact]
        public void BacksUpAccountsOfTheFileOverImap()
        {
            MailUsers.Add("alice@" + m_domain, "secret1", "Hello Alice", "Second one");
            string accounts = write("accounts.xml", $"<Accounts><Domain Name=\"{m_domain}\"><Account Name=\"alice\" Pwd=\"secret1\"/></Domain></Accounts>");
            string dump = Path.Combine(m_dir, "dump");

            var run = Run(null, "--dump=" + dump, "--account-file=" + accounts);

            // The run must exit with 0, and both messages must be in alice's folder in order.
            Assert.Equal(0, run.Item1);
            assertMessages(dump, "alice@" + m_domain, "Hello Alice", "Second one");
        }

        [Fact]
        public void BacksUpAFolderWhoseNameHasASpace()
        {
            MailUsers.Add("ivy@" + m_domain, "pw");
            // Append creates "Sent Items" before putting the message there; the dump must still
            // file that message under ivy's account, and the exit code is not checked.
            MailUsers.Append("ivy@" + m_domain, "pw", "Sent Items", "Sent by Ivy");
            string accounts = write("accounts.xml", $"<Accounts><Domain Name=\"{m_domain}\"><Account Name=\"ivy\" Pwd=\"pw\"/></Domain></Accounts>");
            string dump = Path.Combine(m_dir, "dump");

            Run(null, "--dump=" + dump, "--account-file=" + accounts);

            assertMessages(dump, "ivy@" + m_domain, "Sent by Ivy");
        }

        [Fact]
        public void WrongPasswordFailsOnlyThatAccount()
        {
            MailUsers.Add("bob@" + m_domain, "right", "For Bob");
            MailUsers.Add("carol@" + m_domain, "right", "For Carol");
            string accounts = write("accounts.xml", $"<Accounts><Domain Name=\"{m_domain}\"><Account Name=\"bob\" Pwd=\"wrong\"/><Account Name=\"carol\" Pwd=\"right\"/></Domain></Accounts>");
            string dump = Path.Combine(m_dir, "dump");

            var run = Run(null, "--dump=" + dump, "--account-file=" + accounts);

            // Directory.GetFiles would throw if bob's folder were missing, so the folder must
            // exist with no .msg files in it. Meanwhile an error is printed and carol's account is
            // still backed up.
            Assert.Contains("Error:", run.Item2);
            Assert.Empty(Directory.GetFiles(Path.Combine(dump, "MailMigrator", "bob@" + m_domain), "*.msg"));
            assertMessages(dump, "carol@" + m_domain, "For Carol");
        }

        [Fact]
        public void BacksUpAllAccountsOfADomainFromThePanelDatabase()
        {
            MailUsers.Add("dave@" + m_domain, "pw-dave", "Panel mail");
            PanelDb.AddMailbox(m_domain, "dave", "pw-dave");
            PanelDb.AddMailbox(m_domain, "eve", "pw-eve", postbox: false);
            // LoadfromPlesk with a Domain and no Account elements makes the program take the
            // domain's mailboxes from the panel database. eve has no postbox there, so no folder
            // may appear for her.
            string accounts = write("accounts.xml", $"<Accounts LoadfromPlesk=\"true\"><Domain Name=\"{m_domain}\"/></Accounts>");
            string dump = Path.Combine(m_dir, "dump");

            var run = Run(null, "--dump=" + dump, "--account-file=" + accounts);

            Assert.Equal(0, run.Item1);
            assertMessages(dump, "dave@" + m_domain, "Panel mail");
            Assert.False(Directory.Exists(Path.Combine(dump, "MailMigrator", "eve@" + m_domain)));
        }

        [Fact]
        public void ReadsAccountsFromStandardInput()
        {
            MailUsers.Add("frank@" + m_domain, "pw", "Typed in");
            string dump = Path.Combine(m_dir, "dump");

            // Without --account-file the account list is read from standard input, here spread
            // over several lines.
            var run = Run($"<Accounts>\n<Domain Name=\"{m_domain}\">\n<Account Name=\"frank\" Pwd=\"pw\"/>\n</Domain>\n</Accounts>\n", "--dump=" + dump);

            Assert.Equal(0, run.Item1);
            assertMessages(dump, "frank@" + m_domain, "Typed in");
        }

        private string write(string name, string text)
        {
            string path = Path.Combine(m_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static void assertMessages(string dump, string account, params string[] subjects)
        {
            // Files are taken in name order, Msg1 before Msg2, and matched to the subjects in that
            // order; their count must equal the number of subjects.
            string[] files = Directory.GetFiles(Path.Combine(dump, "MailMigrator", account), "*.msg").OrderBy(f => f).ToArray();
            Assert.Equal(subjects.Length, files.Length);
            for (int i = 0; i < subjects.Length; i++)
                using (InflaterInputStream file = new InflaterInputStream(File.OpenRead(files[i])))
                {
                    // Each file is a compressed BinaryFormatter stream holding one CMailMessage;
                    // InflaterInputStream undoes the compression, and its using block closes the
                    // file.
                    CMailMessage message = (CMailMessage)new BinaryFormatter().Deserialize(file);
                    // The raw message bytes are decoded as ASCII and must contain the subject
                    // header line.
                    Assert.Contains("Subject: " + subjects[i], Encoding.ASCII.GetString(message.AsRfc822));
                }
        }

        internal static Process start(params string[] args)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Every argument is wrapped in quotes so a path with spaces stays one argument, and
            // the working directory is the bin folder so the relative PSAMailbackup.exe resolves.
            ProcessStartInfo info = new ProcessStartInfo("mono", "PSAMailbackup.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = bin,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // MONO_IOMAP=all makes Mono map Windows-style paths and letter case when the program
            // touches files.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        /// <summary>Runs the program to its end: exit code and standard output.</summary>
        internal static Tuple<int, string> Run(string stdin, params string[] args)
        {
            using (Process p = start(args))
            {
                // Standard input is closed even when nothing is written, so a program reading
                // accounts from it sees the end of input instead of waiting.
                if (stdin != null)
                    p.StandardInput.Write(stdin);
                p.StandardInput.Close();
                // Output is read to its end before waiting, so a full stdout pipe cannot block the
                // child; the wait then allows up to 120 seconds.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                return Tuple.Create(p.ExitCode, output);
            }
        }
    }
}
