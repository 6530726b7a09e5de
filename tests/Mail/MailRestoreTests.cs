using System;
using System.IO;
using ForeignMigratorCore;
using MailMsgMigrMng;
using Tests.MailBackup;
using Xunit;

namespace Tests.Mail
{
    // The library's restore path: a dump made by MailMigratorMng's backup with the IMAP4 provider
    // (TCPmailsrvprovider.dll in bin) is put back into the emptied mailbox on the local Dovecot.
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
            MailUsers.Add("grace@" + m_domain, "pw", "Kept one", "Kept two");
            MailMigratorMng.ReloadProviders();
            DumpDescription dump = new DumpDescription("{10FB3A3D-BBCC-4270-9B67-28024D279180}", new MigrationParameters());
            dump.m_RemoteNativeDumpDirectory = dump.m_LocalTransformedDumpDirectory = m_dir;
            MailMigratorMng mailMigrator = new MailMigratorMng();
            mailMigrator.AddMailAccount("grace", "pw", m_domain);

            mailMigrator.BackupMessages(dump, "IMAP4");
            Assert.Equal(new[] { "Kept one", "Kept two" }, MailUsers.Subjects("grace@" + m_domain, "pw", expunge: true));
            Assert.Empty(MailUsers.Subjects("grace@" + m_domain, "pw"));
            mailMigrator.RestoreMessages(dump, "IMAP4");

            Assert.Equal(new[] { "Kept one", "Kept two" }, MailUsers.Subjects("grace@" + m_domain, "pw"));
        }
    }
}
