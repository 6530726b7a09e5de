/*
 * Selects mail accounts for an XML dump and writes them with their messages. MailDumper gives the
 * base Dumper its file name, folder, root element and folder prefix, and filters accounts by
 * domain; CDumper exposes begin-account, message and end-account calls that forward to abstract
 * hooks, and CXmlDumper implements those hooks on the shared DumpWriter, so callers begin an
 * account, dump its messages, then end it.
 */
using System;
using ForeignMigratorCore;

namespace MailMsgMigrMng
{
	public class MailDumper : Dumper
	{
		/// <summary>
		/// Static, so one setting applies to every dumper in the process at once.
		/// </summary>
		public static bool m_HidePasswordsInDump = false;

		public MailDumper(DumpDescription DumpDescription) : base(DumpDescription)
		{
		}

		protected override string DumperFileName { get { return "MailMigrator.xml";} }
		
		protected override string DumperFolder { get { return "MailMigrator";} }
		
		protected override string DumperRootElement { get { return "Accounts";} }
		
		protected override string UniqueFolderPrefix { get { return "Account";} }

		/// <summary>
		/// Without a DumpDescription every account is accepted; otherwise the domain is compared
		/// case-insensitively and then left to the migrator parameters.
		/// </summary>
		public bool CanProcessAccount(CMailAccount MailAccount)
		{
			if (DumpDescription != null)
			{
				// Special case for demo-domains
				if (String.Compare(MailAccount.DomainName,"vendordemo.example",true) == 0) return false;

				MailMigratorParameters MailMigratorParameters=MailMigratorParameters.GetMailMigratorParameters(DumpDescription);

				return MailMigratorParameters.CanProcessDomain(MailAccount.DomainName);
			}
			else
				return true;
		}
	} // MailDumper

	public abstract class CDumper : MailDumper
	{
		protected abstract void doBeginDumpAccount(CMailAccount MailAccount);
		protected abstract void doEndDumpAccount();
		protected abstract void doDumpMessage(CMailMessage Message);

		public CDumper(DumpDescription DumpDescription) : base(DumpDescription)
		{
		}

		#region Public methods

		public void	BeginDumpAccount(CMailAccount MailAccount)
		{
			doBeginDumpAccount(MailAccount);
		}

		public void EndDumpAccount()
		{
			doEndDumpAccount();
		}
		
		public void DumpMessage(CMailMessage Message)
		{
			doDumpMessage(Message);
		}

		#endregion
	} // CDumper

	public class CXmlDumper : CDumper
	{
		#region Construction/destruction
		public CXmlDumper(DumpDescription DumpDescription) : base(DumpDescription)
		{
		}
		#endregion
		#region Protected methods

		protected override void doBeginDumpAccount(CMailAccount MailAccount)
		{
			string savedPassword = MailAccount.UserPassword;
			try
			{
				// The password is blanked only for this write; the finally block restores it even
				// if writing throws.
				if (MailDumper.m_HidePasswordsInDump) MailAccount.UserPassword = String.Empty;
				CMailAccount.WriteMailAccount(MailAccount,DumpWriter,false);
			}
			finally
			{
				MailAccount.UserPassword = savedPassword;
			}
		}
		
		protected override void doEndDumpAccount()
		{
			DumpWriter.WriteEndElement();
		}

		protected override void doDumpMessage(CMailMessage Message)
		{			
			CMailMessage.WriteMailMessage(Message,DumpWriter);
		}

		#endregion
	} // CXmlDumper
} // MailMsgMigrMng
