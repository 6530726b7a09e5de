/*
 * Shared base of the providers for the mail server that is driven through one COM application
 * object. The subclass names its ProgID (getClassName); the object is created once, as mailApp,
 * and every server call is late-bound through InvokeMember on it and on the collections it hands
 * out (Domains, Accounts, Aliases, DistributionLists). Account backup walks the domains and turns
 * their accounts, aliases and distribution lists into CMailAccount entries; account restore creates
 * the missing domains and accounts and then lets the subclass restart the service. Messages are not
 * handled here.
 */
using System;
using System.Reflection;

using MailMsgMigrMng;

namespace hMailmailsrvprovider
{
	public abstract class hMailsrvprovider : MailSrvProvider
	{
		/// <summary>
		/// The server's application object, null when its ProgID is not registered.
		/// </summary>
		protected object mailApp;

		public hMailsrvprovider(MailSrvProviderFlags flags)
			: base(flags)
		{
			// Mono has no COM: GetTypeFromProgID throws NotImplementedException there, and mailApp
			// stays null as for a missing ProgID.
			try
			{
				Type appClass = Type.GetTypeFromProgID(getClassName(), false);
				if (appClass != null)
					mailApp = Activator.CreateInstance(appClass);
			}
			catch (Exception e)
			{
				MailLogger.Debug("hMailsrvprovider: cannot create " + getClassName(), e.Message);
			}
		}

		/// <summary>
		/// ProgID of the server's application object.
		/// </summary>
		protected abstract string getClassName();

		/// <summary>
		/// Turns an account's quota into the server's unit.
		/// </summary>
		protected virtual int getMailQuota(int quota)
		{
			return quota;
		}

		/// <summary>
		/// Makes the server take up the accounts that restore created.
		/// </summary>
		protected virtual void restartService()
		{
		}

		/// <summary>
		/// Throws a connect exception when the server has no database connection.
		/// </summary>
		protected virtual void doCheckDb()
		{
			object db = get(mailApp, "Database");
			if (db == null || !(bool)get(db, "IsConnected"))
				throw new MailSrvProviderConnectException(DisplayName + ": no connection to the mail server database");
		}

		public override bool Installed
		{
			get { return mailApp != null; }
		}

		public override string Version
		{
			get { return mailApp != null ? (string)get(mailApp, "Version") : null; }
		}

		protected static object get(object obj, string name, params object[] args)
		{
			return obj.GetType().InvokeMember(name, BindingFlags.GetProperty, null, obj, args);
		}

		protected static void set(object obj, string name, object value)
		{
			obj.GetType().InvokeMember(name, BindingFlags.SetProperty, null, obj, new object[] { value });
		}

		protected static object call(object obj, string name, params object[] args)
		{
			return obj.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, obj, args);
		}

		protected override void DoBackupAccounts(CAccountMng AccountMng)
		{
			try
			{
				doCheckDb();
				object domains = get(mailApp, "Domains");
				int count = (int)get(domains, "Count");
				for (int i = 0; i < count; i++)
				{
					object domain = get(domains, "Item", i);
					string domname = (string)get(domain, "Name");

					object accounts = get(domain, "Accounts");
					int n = (int)get(accounts, "Count");
					for (int j = 0; j < n; j++)
					{
						object account = get(accounts, "Item", j);
						CMailAccount ma = AccountMng.Add((string)get(account, "Address"), (string)get(account, "Password"), domname);
						ma.Forward = (string)get(account, "ForwardAddress");
						ma.ForwardEnabled = (bool)get(account, "ForwardEnabled");
						ma.Responder.Enable = (bool)get(account, "VacationMessageIsOn");
						ma.Responder.Subject = (string)get(account, "VacationSubject");
						ma.Responder.TextBody = (string)get(account, "VacationMessage");
					}

					// An alias becomes an alias of the account of this domain that it points at.
					object aliases = get(domain, "Aliases");
					n = (int)get(aliases, "Count");
					for (int j = 0; j < n; j++)
					{
						object alias = get(aliases, "Item", j);
						CMailAccount target = AccountMng.Find((string)get(alias, "Value"), domname);
						if (target != null)
							target.AddMailAlias((string)get(alias, "Name"));
					}

					object lists = get(domain, "DistributionLists");
					n = (int)get(lists, "Count");
					for (int j = 0; j < n; j++)
					{
						object list = get(lists, "Item", j);
						CMailAccount ma = AccountMng.Add((string)get(list, "Address"), string.Empty, domname);
						ma.MailListEnabled = true;
						object recipients = get(list, "Recipients");
						int m = (int)get(recipients, "Count");
						for (int k = 0; k < m; k++)
							ma.AddMailListAddress((string)get(get(recipients, "Item", k), "RecipientAddress"));
					}
				}
			}
			catch (Exception e)
			{
				MailLogger.Error("hMailsrvprovider::DoBackupAccounts", e.Message);
				throw new MailSrvProviderException("hMailsrvprovider::DoBackupAccounts failed", e);
			}
		}

		/// <summary>
		/// The server's account object, or null when the server has no such account.
		/// </summary>
		private object findAccount(CMailAccount MailAccount)
		{
			try
			{
				object domain = get(get(mailApp, "Domains"), "ItemByName", MailAccount.DomainName);
				return get(get(domain, "Accounts"), "ItemByAddress", MailAccount.UserNameWithDomain);
			}
			catch (Exception e)
			{
				MailLogger.IgnoreError(e);
				return null;
			}
		}

		protected override bool DoCheckAccount(CMailAccount MailAccount)
		{
			return findAccount(MailAccount) != null;
		}

		protected override void DoRestoreAccounts(CAccountMng AccountMng)
		{
			doCheckDb();
			object domains = get(mailApp, "Domains");
			bool created = false;
			for (int i = 0; i < AccountMng.Count; i++)
			{
				CMailAccount ma = AccountMng[i];
				try
				{
					if (findAccount(ma) != null)
					{
						MailLogger.Info(string.Format("Mailbox {0} already exists", ma.DisplayName));
						continue;
					}

					object domain;
					try
					{
						domain = get(domains, "ItemByName", ma.DomainName);
					}
					catch (Exception e)
					{
						MailLogger.IgnoreError(e);
						domain = call(domains, "Add");
						set(domain, "Name", ma.DomainName);
						set(domain, "Active", true);
						call(domain, "Save");
						MailLogger.Info(string.Format("Domain {0} was created", ma.DomainName));
					}

					object account = call(get(domain, "Accounts"), "Add");
					set(account, "Address", ma.UserNameWithDomain);
					set(account, "Password", ma.UserPassword);
					set(account, "Active", true);
					set(account, "MaxSize", getMailQuota((int)ma.MailQuota));
					call(account, "Save");
					created = true;
					MailLogger.Info(string.Format("Mailbox {0} was created", ma.DisplayName));
				}
				catch (Exception e)
				{
					MailLogger.Error("hMailsrvprovider::DoRestoreAccounts " + ma.DisplayName, e.Message);
				}
			}

			if (created)
				restartService();
		}
	}
}
