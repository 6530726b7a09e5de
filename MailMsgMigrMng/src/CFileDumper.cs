/*
 * Writes a dump as one folder per account holding numbered message files, next to account and
 * message entries written through DumpWriter. The folder is either named after the account or made
 * unique by the base class, chosen by UserAccountNameAsDumpFolder.
 */
namespace MailMsgMigrMng {
    using System.IO;

    using ForeignMigratorCore;

    /// <summary>
    /// Implementation of CDumper to store accounts information as a set of folders with message files<br></br>
    /// Реализация CDumper для хранения информации об аккаунтах в виде набора папок с файлами сообщений
    /// </summary>
    [System.CLSCompliant(false)]
    public class CFileDumper : CDumper {
        static public bool UserAccountNameAsDumpFolder = false;
        private int m_msgCounter = 0;
        private string m_accountDumpFolder = null;

        public CFileDumper(ForeignMigratorCore.DumpDescription DumpDescription) : base(DumpDescription) {
        }

        protected override void doBeginDumpAccount(CMailAccount MailAccount) {
            // Numbering restarts at 1 for each account, so message files are Msg1.msg, Msg2.msg
            // and so on in every account folder.
            m_msgCounter = 1;
            if (UserAccountNameAsDumpFolder) {
                m_accountDumpFolder = Path.Combine(DumpFolder, MailAccount.StoredUserNameWithDomain);
                if (!Directory.Exists(m_accountDumpFolder)) {
                    Directory.CreateDirectory(m_accountDumpFolder);
                }
            }
            else {
                m_accountDumpFolder = base.createUniqueFolderInDump();
            }

            // With hiding enabled the password is blanked only while the account is written, and
            // finally puts it back even if writing fails.
            string pwdPlain = MailAccount.UserPassword;
            try {
                if (MailDumper.m_HidePasswordsInDump) {
                    MailAccount.UserPassword = string.Empty;
                }
                CMailAccount.WriteMailAccount(MailAccount, this.DumpWriter, false, true);
            }
            finally {
                MailAccount.UserPassword = pwdPlain;
            }
        }

        protected override void doEndDumpAccount() {
            // Closes the account element still open from doBeginDumpAccount.
            this.DumpWriter.WriteEndElement();
        }
        private string GetMessageFileName() {
            return Path.Combine(m_accountDumpFolder, $"Msg{m_msgCounter}.msg");
        }

        protected override void doDumpMessage(CMailMessage Message) {
            CMailMessage.WriteMailMessageToFile(Message, DumpWriter, GetMessageFileName(), DumpFolder);
            m_msgCounter++;
        }
    }
}
