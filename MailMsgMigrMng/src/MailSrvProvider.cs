/*
 * Base class of the mail server providers and the registry of the loaded ones. A provider backs up
 * and restores accounts and messages of one kind of mail server; what it can do is what its class
 * implements of the Do* methods. LoadMailProviders creates one instance of every provider class
 * found in the *mailsrvprovider.dll assemblies of a folder, ordered by Priotity, highest first.
 * Settings are named string parameters; changes made between BeginUpdate and EndUpdate reach
 * doSettingsChanged once.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace MailMsgMigrMng
{
	/// <summary>
	/// Features a provider declares to the base class.
	/// </summary>
	[Flags]
	public enum MailSrvProviderFlags
	{
		None = 0,
		BACKUP_ACCOUNTS = 0x1,
		RESTORE_ACCOUNTS = 0x2,
		BACKUP_MESSAGES = 0x4,
		RESTORE_MESSAGE = 0x8,
		CHECK_ACCOUNT = 0x10,
		m_backup = BACKUP_MESSAGES | CHECK_ACCOUNT,
		m_restore = RESTORE_MESSAGE,
		m_notMailRules = 0x20,
		providesFlagAccounts = 0x40,
		providesFlagMailSummary = 0x80,
		providesFlagDomains = 0x100,
		providesFlagAccountSettings = 0x200,
		SFUserPassword = 0x400,
		SFUserAliases = 0x800,
		SFUserForward = 0x1000,
		SFUserResponder = 0x2000,
		SFUserList = 0x4000
	}

	public abstract class MailSrvProvider
	{
		private static ArrayList m_providers = new ArrayList();
		private static string m_providersFolder = null;

		private readonly MailSrvProviderFlags m_flags;
		private StringDictionary m_parameters = new StringDictionary();
		private int m_updateCount = 0;
		private bool m_changed = false;

		public MailSrvProvider(MailSrvProviderFlags MailSrvProviderFlags)
		{
			m_flags = MailSrvProviderFlags;
		}

		#region Registry of providers
		/// <summary>
		/// Loads every provider of the *mailsrvprovider.dll files in Folder (null: the folder used
		/// last, else this assembly's). Unless KeepRunningServers is set, the mail servers of the
		/// providers loaded before are stopped first.
		/// </summary>
		public static void LoadMailProviders(string Folder, bool KeepRunningServers)
		{
			if (!KeepRunningServers)
				StopRegistedMailServers();
			if (Folder == null)
				Folder = m_providersFolder != null ? m_providersFolder : Path.GetDirectoryName(typeof(MailSrvProvider).Assembly.Location);
			m_providersFolder = Folder;

			ArrayList providers = new ArrayList();
			foreach (string file in Directory.GetFiles(Folder, "*.dll"))
			{
				if (!Path.GetFileName(file).ToLower().EndsWith("mailsrvprovider.dll"))
					continue;
				try
				{
					foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
					{
						if (type.IsAbstract || !type.IsSubclassOf(typeof(MailSrvProvider)) || type.GetConstructor(Type.EmptyTypes) == null)
							continue;
						providers.Add(Activator.CreateInstance(type));
						MailLogger.Debug("Mail provider loaded", type.FullName);
					}
				}
				catch (Exception e)
				{
					MailLogger.Error("Cannot load mail providers from " + file, e);
				}
			}
			providers.Sort(new PriorityComparer());
			m_providers = providers;
		}

		private class PriorityComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				return ((MailSrvProvider)y).Priotity.CompareTo(((MailSrvProvider)x).Priotity);
			}
		}

		public static int ProvidersCount
		{
			get { return m_providers.Count; }
		}

		/// <summary>
		/// The provider at Index; with OnlyInstalled, null when it is not installed.
		/// </summary>
		public static MailSrvProvider GetProvider(int Index, bool OnlyInstalled)
		{
			MailSrvProvider provider = (MailSrvProvider)m_providers[Index];
			if (OnlyInstalled && !provider.Installed)
				return null;
			return provider;
		}

		/// <summary>
		/// The provider whose IdString is IdString, ignoring case; null when there is none or, with
		/// OnlyInstalled, when it is not installed.
		/// </summary>
		public static MailSrvProvider GetProvider(string IdString, bool OnlyInstalled)
		{
			for (int i = 0; i < m_providers.Count; i++)
			{
				MailSrvProvider provider = (MailSrvProvider)m_providers[i];
				if (string.Compare(provider.IdString, IdString, true) == 0)
					return (OnlyInstalled && !provider.Installed) ? null : provider;
			}
			return null;
		}

		/// <summary>
		/// Stops the mail servers of all installed providers; a failure of one is logged.
		/// </summary>
		public static void StopRegistedMailServers()
		{
			foreach (MailSrvProvider provider in m_providers)
			{
				try
				{
					if (provider.Installed)
						provider.doStopMailServer();
				}
				catch (Exception e)
				{
					MailLogger.IgnoreError(e);
				}
			}
		}

		/// <summary>
		/// Throws MailSrvProviderUserBreakException once a break of the process is asked for.
		/// </summary>
		public static void CheckBreak()
		{
			if (MailMigratorMng.WantBreakProcess())
				throw new MailSrvProviderUserBreakException(Translator.GetString(Translator.ERR_USER_BREAK));
		}
		#endregion

		#region Description
		public abstract string IdString { get; }
		public abstract bool Installed { get; }
		public virtual bool Available { get { return Installed; } }
		public virtual string Version { get { return string.Empty; } }
		public virtual string DisplayName { get { return IdString; } }
		public virtual int Priotity { get { return 0; } }

		public bool CanBackupAccounts { get { return implements("DoBackupAccounts"); } }
		public bool CanRestoreAccounts { get { return implements("DoRestoreAccounts"); } }
		public bool CanBackupMessages { get { return implements("DoBackupMessages"); } }
		public bool CanRestoreMessages { get { return implements("DoRestoreMessage"); } }
		public bool CanCheckAccount { get { return implements("DoCheckAccount"); } }

		private bool implements(string MethodName)
		{
			return GetType().GetMethod(MethodName, BindingFlags.Instance | BindingFlags.NonPublic).DeclaringType != typeof(MailSrvProvider);
		}

		/// <summary>
		/// False when work on the remaining messages or accounts makes no sense after e: a user
		/// break, a lost connection or a timeout.
		/// </summary>
		public virtual bool CanCotinueWork(Exception e)
		{
			return !(e is MailSrvProviderUserBreakException || e is MailSrvProviderConnectException || e is MailSrvProviderTimeOutException);
		}
		#endregion

		#region Parameters
		public void LoadParameters(string[] ParameterNames, string[] ParameterValues)
		{
			if (ParameterNames == null)
				return;
			BeginUpdate();
			try
			{
				for (int i = 0; i < ParameterNames.Length; i++)
					SetParameterValue(ParameterNames[i], ParameterValues[i]);
			}
			finally
			{
				EndUpdate();
			}
		}

		protected string GetParameterValue(string Name)
		{
			return m_parameters[Name];
		}

		protected void SetParameterValue(string Name, string Value)
		{
			if (m_parameters[Name] == Value && m_parameters.ContainsKey(Name))
				return;
			m_parameters[Name] = Value;
			changed();
		}

		protected void BeginUpdate()
		{
			m_updateCount++;
		}

		protected void EndUpdate()
		{
			if (--m_updateCount == 0 && m_changed)
			{
				m_changed = false;
				doSettingsChanged();
			}
		}

		protected void changed()
		{
			if (m_updateCount > 0)
				m_changed = true;
			else
				doSettingsChanged();
		}

		protected virtual void doSettingsChanged()
		{
		}
		#endregion

		#region Jobs
		public bool CheckAccount(CMailAccount MailAccount)
		{
			return DoCheckAccount(MailAccount);
		}

		public void BackupAccounts(CAccountMng AccountMng)
		{
			MailLogger.Admin(Translator.Format(Translator.MAIL_BACKUPACCOUNTS_STARTED, DisplayName));
			DoBackupAccounts(AccountMng);
			MailLogger.Admin(Translator.Format(Translator.MAIL_BACKUPACCOUNTS_FINISHED, DisplayName, AccountMng.Count));
		}

		public void BackupMessages(CMailAccount MailAccount, CDumper Dumper)
		{
			MailLogger.Admin(Translator.Format(Translator.MAIL_ACCOUNT_BACKUP_STARTED, MailAccount.DisplayName, DisplayName));
			DoBackupMessages(MailAccount, Dumper);
			MailLogger.Admin(Translator.Format(Translator.MAIL_ACCOUNT_BACKUP_FINISHED, MailAccount.DisplayName, DisplayName));
		}

		public void RestoreMessage(CMailAccount MailAccount, CMailMessage MailMessage)
		{
			DoRestoreMessage(MailAccount, MailMessage);
		}

		public void RestoreAccounts(CAccountMng AccountMng)
		{
			DoRestoreAccounts(AccountMng);
		}

		/// <summary>
		/// Called once the messages of an account are restored.
		/// </summary>
		public virtual void RegisterRestoredMessages(CMailAccount mailAccount)
		{
		}

		/// <summary>
		/// Releases what the provider keeps open between calls.
		/// </summary>
		public virtual void CloseObjects()
		{
		}

		protected virtual bool DoCheckAccount(CMailAccount MailAccount)
		{
			throw new NotSupportedException(IdString + ": CheckAccount");
		}

		protected virtual void DoBackupAccounts(CAccountMng AccountMng)
		{
			throw new NotSupportedException(IdString + ": BackupAccounts");
		}

		protected virtual void DoBackupMessages(CMailAccount MailAccount, CDumper Dumper)
		{
			throw new NotSupportedException(IdString + ": BackupMessages");
		}

		protected virtual void DoRestoreMessage(CMailAccount MailAccount, CMailMessage MailMessage)
		{
			throw new NotSupportedException(IdString + ": RestoreMessage");
		}

		protected virtual void DoRestoreAccounts(CAccountMng AccountMng)
		{
			throw new NotSupportedException(IdString + ": RestoreAccounts");
		}

		protected virtual void doStopMailServer()
		{
		}

		/// <summary>
		/// Stops the Windows service ServiceName when it runs; a service that is not there is
		/// logged and skipped.
		/// </summary>
		protected void stopMailServerService(string ServiceName)
		{
			try
			{
				using (ServiceController service = new ServiceController(ServiceName))
				{
					if (service.Status != ServiceControllerStatus.Stopped)
					{
						service.Stop();
						service.WaitForStatus(ServiceControllerStatus.Stopped);
					}
				}
			}
			catch (InvalidOperationException e)
			{
				MailLogger.Warning("Cannot stop service " + ServiceName, e.Message);
			}
		}
		#endregion

		#region Log
		protected void LogConnectStarted()
		{
			MailLogger.Info(Translator.Format(Translator.CONNECT_TO_SERVER_STARTED, DisplayName));
		}

		protected void LogConnectFinished()
		{
			MailLogger.Info(Translator.Format(Translator.CONNECT_TO_SERVER_FINISHED, DisplayName));
		}

		protected void LogConneciotnFailed()
		{
			MailLogger.Error(Translator.Format(Translator.ERR_MAIL_SERVER_CONNECTION_FAILED, DisplayName));
		}

		protected void LogDisconnect()
		{
			MailLogger.Info(Translator.Format(Translator.DISCONNECT_FROM_SERVER, DisplayName));
		}

		protected void LogAuthenticationFailed(CMailAccount MailAccount)
		{
			MailLogger.Error(Translator.Format(Translator.ERR_AUTHENTICATION_FAILED, DisplayName, MailAccount.DisplayName));
		}

		protected void LogMessageCount(int Count, CMailAccount MailAccount)
		{
			MailLogger.Info(Translator.Format(Translator.MESSAGES_COUNT, Count, MailAccount.DisplayName, DisplayName));
		}

		protected void LogMessageReaded(int Number, CMailAccount MailAccount)
		{
			MailLogger.Debug(Translator.Format(Translator.READ_MESSAGE_FINISHED, Number, MailAccount.DisplayName, DisplayName));
		}

		protected void LogReadMessageFailed(int Number, CMailAccount MailAccount)
		{
			MailLogger.Error(Translator.Format(Translator.ERR_READ_MESSAGE_FAILED, Number, MailAccount.DisplayName, DisplayName));
		}
		#endregion
	}

	public class MailSrvProviderException : ForeignMigratorCore.MigratorException
	{
		public MailSrvProviderException(string message) : base(message) { }
		public MailSrvProviderException(string message, Exception innerException) : base(message, innerException) { }
	}

	/// <summary>
	/// An error of one account (login, mailbox); the other accounts go on.
	/// </summary>
	public class MailSrvProviderAccounException : MailSrvProviderException
	{
		public MailSrvProviderAccounException(string message) : base(message) { }
		public MailSrvProviderAccounException(string message, Exception innerException) : base(message, innerException) { }
	}

	public class MailSrvProviderConnectException : MailSrvProviderException
	{
		public MailSrvProviderConnectException(string message) : base(message) { }
	}

	public class MailSrvProviderServerException : MailSrvProviderException
	{
		public MailSrvProviderServerException(string message) : base(message) { }
	}

	public class MailSrvProviderTimeOutException : MailSrvProviderException
	{
		public MailSrvProviderTimeOutException(string message) : base(message) { }
	}

	public class MailSrvProviderUserBreakException : MailSrvProviderException
	{
		public MailSrvProviderUserBreakException(string message) : base(message) { }
	}
}
