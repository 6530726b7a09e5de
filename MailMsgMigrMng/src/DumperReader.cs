/*
 * Reads an XML mail dump back, either as a whole account list or by streaming accounts and then
 * the messages that follow each account element.
 */
using ForeignMigratorCore;


namespace MailMsgMigrMng
{
	public class DumperReader : MailDumper
	{
		public DumperReader(DumpDescription DumpDescription): base(DumpDescription) {}

		/// <summary>
		/// Loads list of accounts.
		/// </summary>
		/// <returns>List of accounts.</returns>
		public CAccountMng	GetAccountList()
		{
			CAccountMng accounts = new CAccountMng();
			// BeginRestore has to run before DumpReader is used, and the finally block makes sure
			// EndRestore runs even when LoadFrom throws.
			base.BeginRestore();
			try
			{
				accounts.LoadFrom(base.DumpReader);
			}
			finally
			{
				base.EndRestore();
			}
			return accounts;
		}

		/// <summary>
		/// Reads next account from the dump.
		/// </summary>
		/// <returns>The next account.</returns>
		public CMailAccount NextAccount()
		{
			// The do-while checks the current node before advancing, so an account the reader
			// already sits on is not skipped; at the end of the stream it returns null.
			do
			{
				if(CMailAccount.IsMailAccountNode(base.DumpReader))
					return CMailAccount.ReadMailAccount(base.DumpReader);
			} while(base.DumpReader.Read());
			return null;
		}

		public CMailMessage	NextMessage()
		{
			// Returns null without consuming an Account element, which leaves the reader on it for
			// the next NextAccount call; messages are read using RestoreFolder.
			do
			{
				if(CMailMessage.IsMailMessageNode(base.DumpReader))
					return CMailMessage.ReadMailMessage(base.DumpReader, base.RestoreFolder);
				else if(CMailAccount.IsMailAccountNode(base.DumpReader))
					return null;
			}while(base.DumpReader.Read());
			return null;
		}
	}
}
