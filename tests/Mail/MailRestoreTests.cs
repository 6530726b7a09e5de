/*
 * Each fact gets its own dump folder and a random domain ("r", eight hex digits, ".test"), so
 * accounts on the shared Dovecot do not clash between runs; Dispose removes the folder if it
 * exists. The restore fact backs up a mailbox, empties its INBOX, restores it and compares
 * subjects. The other facts check account lookup and hashing, reading mailboxes from a panel dump
 * file, and how a provider's account error surfaces.
 */
using System;
using System.IO;
using ForeignMigratorCore;
using System.Collections.Generic;
using MailMsgMigrMng;
using Tests.MailBackup;
using TCPmailsrvprovider;
using Xunit;

namespace Tests.Mail
{
    // The library's restore path: a dump made by MailMigratorMng's backup with the IMAP4 provider
    // (TCPmailsrvprovider.dll in bin) is put back into the emptied mailbox on the local Dovecot.
    // Also the engine's account list and the TCP providers' message loop.
    public class MailRestoreTests : IDisposable
    {
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "mailrestore-" + Guid.NewGuid().ToString("N"));
        private readonly string m_domain = "r" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".test";

        public void Dispose()
        {
            if (Directory.Exists(m_dir))
                Directory.Delete(m_dir, true);
        }

        [Fact]
        public void RestoresABackupIntoAnEmptyMailboxOverImap()
        {
            // The mailbox starts with two messages in its INBOX.
            MailUsers.Add("grace@" + m_domain, "pw", "Kept one", "Kept two");
            MailMigratorMng.ReloadProviders();
            // Backup and restore use the same folder, set as both the remote native and the local
            // transformed dump directory.
            DumpDescription dump = new DumpDescription("{10FB3A3D-BBCC-4270-9B67-28024D279180}", new MigrationParameters());
            dump.m_RemoteNativeDumpDirectory = dump.m_LocalTransformedDumpDirectory = m_dir;
            MailMigratorMng mailMigrator = new MailMigratorMng();
            mailMigrator.AddMailAccount("grace", "pw", m_domain);

            mailMigrator.BackupMessages(dump, "IMAP4");
            // Reading with expunge returns the subjects and then deletes the messages. The next
            // check confirms the INBOX is empty, so the subjects seen after RestoreMessages can
            // only come from the dump.
            Assert.Equal(new[] { "Kept one", "Kept two" }, MailUsers.Subjects("grace@" + m_domain, "pw", expunge: true));
            Assert.Empty(MailUsers.Subjects("grace@" + m_domain, "pw"));
            mailMigrator.RestoreMessages(dump, "IMAP4");

            Assert.Equal(new[] { "Kept one", "Kept two" }, MailUsers.Subjects("grace@" + m_domain, "pw"));
        }

        [Fact]
        public void AccountListFindsAndHashesAccountsIgnoringCase()
        {
            CAccountMng accounts = new CAccountMng();
            CMailAccount alice = accounts.Add("alice", "pw", m_domain);
            // Find matches the address without regard to case and returns the very instance that
            // Add created.
            Assert.Same(alice, accounts.Find("Alice@" + m_domain, null));
            // The set keeps one element, so an account named Alice equals alice and hashes the
            // same.
            Assert.Single(new HashSet<CMailAccount> { alice, new CMailAccount("Alice", "pw", m_domain) });
        }

        [Fact]
        public void ReadsEveryMailboxOfAPanelDumpWithoutWhitespace()
        {
            Directory.CreateDirectory(m_dir);
            string file = Path.Combine(m_dir, "dump.xml");
            // The whole dump is one line with no whitespace between elements; both MailBox
            // elements must be found and kept in file order, so index 1 is b.
            File.WriteAllText(file, $"<dump><Domain dom_name=\"{m_domain}\"><MailBox mail_name=\"a\"/><MailBox mail_name=\"b\"/></Domain></dump>");
            CAccountMng accounts = new CAccountMng();

            accounts.AddFromPleskDump(file);

            Assert.Equal(2, accounts.Count);
            Assert.Equal("b", accounts[1].UserName);
        }

        [Fact]
        public void AnAccountErrorWhileReadingMessagesFailsTheBackup()
        {
            // Assert.Throws wants exactly MailSrvProviderException, so the
            // MailSrvProviderAccounException thrown while reading must come out of BackupMessages
            // as that type.
            Assert.Throws<MailSrvProviderException>(() => new AccountErrorProvider().BackupMessages(new CMailAccount("grace", "pw", m_domain), null));
        }

        // Logs in without a server and meets an account error on reading the first of two messages.
        private class AccountErrorProvider : TCPMailSrvBackupProvider
        {
            /// <summary>
            /// Port 0 and the overrides below mean no server is contacted: GetInstalled always
            /// answers true and DoLogin does nothing.
            /// </summary>
            public AccountErrorProvider() : base(MailSrvProviderFlags.m_backup, "127.0.0.1", 0) { }
            public override string IdString { get { return "AccountError"; } }
            protected override bool GetInstalled(string ServerAnswer) { return true; }
            protected override void DoLogin(CMailAccount MailAccount) { }
            protected override int DoGetMessagesCount() { return 2; }
            /// <summary>
            /// Every read throws, so the first of the two messages already fails.
            /// </summary>
            protected override void DoReadMessage(int MessageNumber, CDumper Dumper) { throw new MailSrvProviderAccounException("mailbox gone"); }
        }
    }
}
