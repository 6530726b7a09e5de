using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using MailMsgMigrMng;
using Merakmailsrvprovider;
using Microsoft.Win32;
using Xunit;

namespace Tests.MailProviders
{
    /// <summary>
    /// The Quasazo provider on the COM stand-in (stubs/QuasazoCOM), whose server folder is the
    /// InstallDir registry value; Mono cannot look up ProgIDs, so the test hands the stand-in's types
    /// to the provider.
    /// </summary>
    public class QuasazoTests
    {
        const string ServerKey = @"SOFTWARE\IceWarp\IceWarp Server";
        /// <summary>
        /// Shared by every test; Accounts clears each user's mail folder before reuse.
        /// </summary>
        static readonly string InstallDir = Path.Combine(Path.GetTempPath(), "h9-quasazo");

        static QuasazoMailSrvProvider Provider()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServerKey))
            {
                key.SetValue("Version", "10.0.0");
                key.SetValue("InstallDir", InstallDir);
            }
            // The provider's type keeps the server key found when it was first loaded; an earlier test
            // (the provider list) may have loaded it before this key was written.
            typeof(QuasazoMailSrvProvider).GetField("s_quasazoSettingsRegistryPath", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, ServerKey);
            QuasazoMailSrvProvider provider = new QuasazoMailSrvProvider();
            foreach (Type type in new[] { typeof(QuasazoCOM.APIObject), typeof(QuasazoCOM.AccountObject), typeof(QuasazoCOM.DomainObject) })
            {
                // Derives the private field name from the type name. For example, APIObject
                // becomes "API", then "api", then "apiClass"; AccountObject becomes "accountClass"
                // and DomainObject becomes "domainClass".
                string field = type.Name.Replace("Object", "").ToLower() + "Class";
                typeof(QuasazoMailSrvProvider).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(provider, type);
            }
            return provider;
        }

        static CMailAccount[] Accounts(QuasazoMailSrvProvider provider, string domain, params string[] users)
        {
            Directory.CreateDirectory(Path.Combine(InstallDir, "config", domain));
            CAccountMng mng = new CAccountMng();
            foreach (string user in users)
            {
                string box = Path.Combine(InstallDir, "mail", domain, user);
                // Removes mail left by an earlier run, so message tests see only the files they
                // write.
                if (Directory.Exists(box))
                    Directory.Delete(box, true);
                // The password "pw-" plus the user name is what the backup test expects to read
                // back.
                mng.Add(user + "@" + domain, "pw-" + user, domain);
            }
            provider.RestoreAccounts(mng);
            // The array follows mng's order, so accounts[0] is the first user named.
            CMailAccount[] result = new CMailAccount[mng.Count];
            for (int i = 0; i < mng.Count; i++)
                result[i] = mng[i];
            return result;
        }

        static void Write(string folder, string file, string text)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, file), text);
        }

        [Fact]
        public void Accounts_RestoredThenBackedUp()
        {
            QuasazoMailSrvProvider provider = Provider();
            CMailAccount[] accounts = Accounts(provider, "acc.example", "kim");
            Assert.True(provider.CheckAccount(accounts[0]));

            CAccountMng backup = new CAccountMng();
            provider.BackupAccounts(backup);
            // Looks the account up among those BackupAccounts collected, by user and domain.
            CMailAccount kim = backup.Find("kim", "acc.example");
            Assert.NotNull(kim);
            Assert.Equal("pw-kim", kim.UserPassword);
        }

        /// <summary>A server's domain object that opens no domain.</summary>
        public class UnopenedDomainObject
        {
            /// <summary>
            /// Every Open fails, so no domain on the server can be opened.
            /// </summary>
            public bool Open(string name) { return false; }
        }

        [Fact]
        public void Accounts_MissingAccountNotFoundWhenDomainsDoNotOpen()
        {
            QuasazoMailSrvProvider provider = Provider();
            Accounts(provider, "acc.example", "kim");
            // The swap happens after the accounts exist, so only the lookup is affected. An
            // account never created must then be reported missing.
            typeof(QuasazoMailSrvProvider).GetField("domainClass", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(provider, typeof(UnopenedDomainObject));
            Assert.False(provider.CheckAccount(new CMailAccount("nobody@acc.example", "", "acc.example")));
        }

        [Fact]
        public void Messages_BackedUpWithFlagsAndRestored()
        {
            QuasazoMailSrvProvider provider = Provider();
            CMailAccount[] accounts = Accounts(provider, "q.example", "john", "mary");
            string box = Path.Combine(InstallDir, "mail", "q.example", "john");
            // The file starts with an extra line before the headers. The dumped text is expected
            // to begin at "From:".
            Write(box, "msg0001A.tmp", "0001A\r\nFrom: a@example.com\r\nSubject: counted\r\n\r\nbody\r\n");
            Write(box, "plain.tmp", "From: a@example.com\r\nSubject: plain\r\n\r\nbody\r\n");
            // The index key MSG0001A differs in case from the file msg0001A, yet it must supply
            // that message's flags. The line for "plain" must leave its message with no flags.
            Write(box, "imapindex.dat", "MSG0001A,x,18\r\nplain,x,none\r\n");
            Write(Path.Combine(box, "Sent"), "abc-0001.imap", "From: a@example.com\r\nSubject: sent\r\n\r\nbody\r\n");
            // The index key "abc" is expected to supply the flags of the file abc-0001.imap.
            Write(Path.Combine(box, "Sent"), "imapindex.dat", "abc,x,4\r\n");

            ListDumper dumper = new ListDumper();
            provider.BackupMessages(accounts[0], dumper);

            Dictionary<string, CIMAP4MailMessage> got = new Dictionary<string, CIMAP4MailMessage>();
            foreach (CIMAP4MailMessage m in dumper.Messages)
                got.Add(m.UID, m);
            // UIDs are the file names without their extensions, collected from the top folder and
            // from Sent.
            Assert.Equal(new[] { "abc-0001", "msg0001A", "plain" }, new SortedSet<string>(got.Keys));
            Assert.StartsWith("From: a@example.com", Encoding.ASCII.GetString(got["msg0001A"].AsRfc822));
            Assert.StartsWith("From: a@example.com", Encoding.ASCII.GetString(got["plain"].AsRfc822));
            Assert.Equal(CIMAP4MailMessageFlags.Seen | CIMAP4MailMessageFlags.Answered, got["msg0001A"].MailMessageFlags);
            Assert.Equal(CIMAP4MailMessageFlags.None, got["plain"].MailMessageFlags);
            Assert.Equal(CIMAP4MailMessageFlags.Flagged, got["abc-0001"].MailMessageFlags);
            Assert.Equal("Sent", got["abc-0001"].FolderName);
            // A message at the top of the mailbox has an empty folder name.
            Assert.Equal("", got["plain"].FolderName);

            provider.RestoreMessage(accounts[1], got["plain"]);
            // A second restore of the same message must leave mary with one file, named after the
            // UID.
            provider.RestoreMessage(accounts[1], got["plain"]);
            string[] files = Directory.GetFiles(Path.Combine(InstallDir, "mail", "q.example", "mary"));
            Assert.Equal(new[] { "plain.tmp" }, Array.ConvertAll(files, Path.GetFileName));
            Assert.Equal(got["plain"].AsRfc822, File.ReadAllBytes(files[0]));
        }
    }
}
