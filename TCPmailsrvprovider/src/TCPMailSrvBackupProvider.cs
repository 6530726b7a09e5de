/*
 * Turns the TCP connection into account-level check and backup steps. A backup logs in on a fresh
 * connection and keeps the account in a field while reading. It then reads messages numbered from
 * zero up to the count the subclass reports. Afterwards it always logs out and clears that field.
 * Per-message failures that CanCotinueWork allows are counted and reported as one error after the
 * loop.
 */
using System;
using ForeignMigratorCore;
using Translator = MailMsgMigrMng.Translator;
using MailMsgMigrMng;

namespace TCPmailsrvprovider
{
	public abstract class TCPMailSrvBackupProvider:TCPMailSrvProvider
	{
		private CMailAccount m_loginAccount=null;
		public TCPMailSrvBackupProvider(MailSrvProviderFlags MailSrvProviderFlags,string ServerName,ushort ServerPort):
			base(MailSrvProviderFlags,ServerName,ServerPort)
		{
		}
		protected CMailAccount LoginAccount
		{
			get
			{
				return m_loginAccount;
			}
		}
		#region Backup provider
		protected override bool DoCheckAccount(CMailAccount MailAccount)
		{
			// Checking an account is only a login followed by a logout, and any login failure
			// propagates.
			Login(MailAccount);
			DoLogout();
			return true;
		}

		protected override void DoBackupMessages(CMailAccount MailAccount,CDumper Dumper)
		{
			Login(MailAccount);
			try
			{
				// Set only after Login succeeds and cleared in the outer finally, so LoginAccount
				// is non-null only while messages are being read.
				m_loginAccount=MailAccount;
				try
				{
					DoReadMessages(Dumper);
				}
				finally
				{
					DoLogout();
				}
			}
			finally
			{
				m_loginAccount=null;
			}
		}
		protected void Login(CMailAccount MailAccount)
		{
			try
			{
				// Dropping any open connection first makes every login start on a new connection.
				Disconnect();
				DoLogin(MailAccount);
			}
			catch(Exception e)
			{
				LogAuthenticationFailed(MailAccount);
				// Connection failures keep their type, and any other failure is wrapped as a
				// translated account error.
				if (e is MailSrvProviderConnectException) throw;
				const string nameMsg="ERR_AUTHENTICATION_FAILED";
				throw new MailSrvProviderAccounException(Translator.Format(nameMsg,this.DisplayName,MailAccount.DisplayName),e);
			}
		}
		protected virtual void DoLogin(CMailAccount MailAccount)
		{
			CheckConnected(true);
		}
		protected virtual void DoLogout()
		{
			Disconnect();
		}
		protected virtual void DoReadMessages(CDumper Dumper)
		{
			int MessageCount=0;
			try
			{
				MessageCount=DoGetMessagesCount();
			}
			catch(Exception e)
			{
				 MailLogger.Error("TCPMailSrvBackupProvider::DoGetMessagesCount",e);
				string nameMsg="ERR_GET_MESSAGE_COUNT";
				throw new MailSrvProviderAccounException(Translator.Format(nameMsg,LoginAccount.UserName,DisplayName),e);
			}

			LogMessageCount(MessageCount,LoginAccount);

			int currentMessage=0;
			int ErrorCount=0;
			// The index advances on success and on each skipped failure, so every number from 0 to
			// MessageCount-1 is tried at most once.
			while (currentMessage<MessageCount)
			{
				try
				{
					MailLogger.Debug("Start read message number "+currentMessage.ToString());
					DoReadMessage(currentMessage,Dumper);
					MailLogger.Debug("End read message number "+currentMessage.ToString());
					LogMessageReaded(currentMessage,LoginAccount);
					currentMessage++;
				}
				catch(Exception e)
				{
					LogReadMessageFailed(currentMessage,LoginAccount);
					MailLogger.Error("TCPMailSrvBackupProvider::DoReadMessages",e);
					if (!CanCotinueWork(e))
					{
						throw;
					}
					else
					{
						// Every continuable error is counted. A continuable account error ends
						// this account's loop; other continuable errors skip the message. For
						// example, with 10 messages and 2 failing, all 10 are tried and
						// ERR_LOAD_MESSAGES reports 2 of 10.
						ErrorCount++;
						if (e is MailSrvProviderAccounException) break;
						currentMessage++;
					}
				}
			}
			if (ErrorCount>0)
			{
				const string nameMsg="ERR_LOAD_MESSAGES";
				throw new MailSrvProviderException(Translator.Format(nameMsg,ErrorCount,MessageCount,LoginAccount.UserName,DisplayName));
			}
		}
		/// <summary>
		/// Subclasses must override both reading hooks, since the base versions throw.
		/// </summary>
		protected virtual int DoGetMessagesCount()
		{
			throw new NotImplementedException();
		}
		protected virtual void DoReadMessage(int MessageNumber,CDumper Dumper)
		{
			throw new NotImplementedException();
		}
		#endregion
	}
}
