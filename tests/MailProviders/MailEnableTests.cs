/*
 * Tests MailEnableSrvProvider's backup and restore against message files under a temporary mail
 * root, which the constructor writes to the registry before every test. Backup results are read
 * from ListDumper, which only collects the messages the provider hands over. The restore test then
 * feeds one of those collected messages back to another mailbox. Helpers make an emptied mailbox
 * folder and write .mai files with a minimal header and a body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MailEnablemailsrvprovider;
using MailMsgMigrMng;
using Microsoft.Win32;
using Xunit;

namespace Tests.MailProviders
{
    /// <summary>Keeps what a provider hands to the dumper.</summary>
    class ListDumper : CDumper
    {
        /// <summary>
        /// Messages in the order they were dumped. The cast in doDumpMessage makes any other
        /// message type fail the test.
        /// </summary>
        public readonly List<CIMAP4MailMessage> Messages = new List<CIMAP4MailMessage>();
        public ListDumper() : base(null) { }
        /// <summary>
        /// The account hooks do nothing; only messages are kept.
        /// </summary>
        protected override void doBeginDumpAccount(CMailAccount MailAccount) { }
        protected override void doEndDumpAccount() { }
        protected override void doDumpMessage(CMailMessage Message) { Messages.Add((CIMAP4MailMessage)Message); }
    }

    /// <summary>
    /// MailEnable's message files, found through the mail root registry value (the provider keeps
    /// it for the whole process, so every test uses the same root and its own domain).
    /// </summary>
    public class MailEnableTests
    {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "h9-mailenable-root");

        public MailEnableTests()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Mail Enable\Mail Enable\connectors\sf"))
                key.SetValue("Mail Root Directory", Root);
        }

        static string Mailbox(string domain, string user)
        {
            string path = Path.Combine(Root, domain, "MAILROOT", user);
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return path;
        }

        static void Message(string folder, string file, string subject)
        {
            Directory.CreateDirectory(folder);
            // From and Subject headers, a blank line, then a body naming the subject, so a message
            // can be identified by its text.
            File.WriteAllText(Path.Combine(folder, file), "From: a@example.com\r\nSubject: " + subject + "\r\n\r\nBody of " + subject + "\r\n");
        }

        static string Text(CMailMessage message)
        {
            return Encoding.ASCII.GetString(message.AsRfc822);
        }

        [Fact]
        public void BackupMessages_ReadsFoldersFlagsAndMapsSystemFolders()
        {
            string box = Mailbox("backup.example", "john");
            Message(Path.Combine(box, "Inbox"), "1.mai", "first");
            Message(Path.Combine(box, "Inbox"), "2.mai", "second");
            // 1.mai has two FLAGSTATUS entries, which must combine to Seen|Answered. The \Deleted
            // for 2.mai sits in SIZE rather than FLAGSTATUS, so it must yield no flag.
            File.WriteAllText(Path.Combine(box, "Inbox", "_index.xml"),
                "<MESSAGES><ELEMENT ID=\"1.mai\"><FLAGSTATUS>\\Seen</FLAGSTATUS><SIZE>10</SIZE><FLAGSTATUS>\\Answered</FLAGSTATUS></ELEMENT>" +
                "<ELEMENT ID=\"2.mai\"><SIZE>\\Deleted</SIZE></ELEMENT></MESSAGES>");
            Message(Path.Combine(box, "Inbox", "Work"), "3.mai", "work");
            Message(Path.Combine(box, "Sent Items"), "4.mai", "sent");
            // The Contacts file and the top-level 6.mai must not be dumped: only UIDs 1 to 4 are
            // expected.
            Message(Path.Combine(box, "Contacts"), "5.mai", "contact");
            Message(box, "6.mai", "top level");

            ListDumper dumper = new ListDumper();
            new MailEnableSrvProvider().BackupMessages(new CMailAccount("john@backup.example", "pw", "backup.example"), dumper);

            Dictionary<string, CIMAP4MailMessage> got = new Dictionary<string, CIMAP4MailMessage>();
            // Add throws on a repeated UID, so each message must be dumped exactly once.
            foreach (CIMAP4MailMessage m in dumper.Messages)
                got.Add(m.UID, m);
            Assert.Equal(new[] { "1", "2", "3", "4" }, new SortedSet<string>(got.Keys));
            Assert.Equal(CIMAP4MailMessageFlags.Seen | CIMAP4MailMessageFlags.Answered, got["1"].MailMessageFlags);
            Assert.Equal(CIMAP4MailMessageFlags.None, got["2"].MailMessageFlags);
            Assert.Equal("Inbox", got["1"].FolderName);
            // The expected nested name comes from the library's own SetFolderName, so the test
            // does not hard-code the separator.
            Assert.Equal(MakeFolder("Inbox", "Work"), got["3"].FolderName);
            // "Sent Items" is expected to map to the Outbox folder.
            Assert.Equal("Outbox", got["4"].FolderName);
            Assert.Contains("Subject: work", Text(got["3"]));
        }

        static string MakeFolder(string parent, string child)
        {
            // The UID passed here is irrelevant; the message only converts the folder path.
            CIMAP4MailMessage m = new CIMAP4MailMessage("x");
            m.SetFolderName(Path.Combine(parent, child));
            return m.FolderName;
        }

        [Fact]
        public void RestoreMessages_WritesInboxFilesOnceAndDropsIndexes()
        {
            string src = Mailbox("restore.example", "ann");
            Message(Path.Combine(src, "Inbox"), "7.mai", "seven");
            ListDumper dumper = new ListDumper();
            MailEnableSrvProvider provider = new MailEnableSrvProvider();
            provider.BackupMessages(new CMailAccount("ann@restore.example", "pw", "restore.example"), dumper);

            string dst = Mailbox("restore.example", "bob");
            // Bob's Inbox\Sub holds an index file that RegisterRestoredMessages must delete.
            Directory.CreateDirectory(Path.Combine(dst, "Inbox", "Sub"));
            File.WriteAllText(Path.Combine(dst, "Inbox", "Sub", "_index.xml"), "<MESSAGES/>");
            CMailAccount bob = new CMailAccount("bob@restore.example", "pw", "restore.example");
            CMailMessage message = dumper.Messages[0];
            provider.RestoreMessage(bob, message);
            // Restoring the same message a second time must not add a second file.
            provider.RestoreMessage(bob, message);
            provider.RegisterRestoredMessages(bob);

            string[] files = Directory.GetFiles(Path.Combine(dst, "Inbox"), "*.mai");
            Assert.Single(files);
            // The restored file holds exactly the message's RFC 822 bytes.
            Assert.Equal(message.AsRfc822, File.ReadAllBytes(files[0]));
            Assert.False(File.Exists(Path.Combine(dst, "Inbox", "Sub", "_index.xml")));
        }

        [Fact]
        public void RestoreMessage_WithoutInboxFails()
        {
            // The mailbox folder exists but has no Inbox, so RestoreMessage must throw.
            Mailbox("restore.example", "nobox");
            CIMAP4MailMessage message = new CIMAP4MailMessage("9");
            Assert.Throws<MailSrvProviderAccounException>(() =>
                new MailEnableSrvProvider().RestoreMessage(new CMailAccount("nobox@restore.example", "pw", "restore.example"), message));
        }
    }
}
