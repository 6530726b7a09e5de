/*
 * STAND-IN, not the mail server: Mono has no COM, so this plays the Quasazo server's COM API
 * (ProgIDs QuasazoCOM.APIObject, QuasazoCOM.AccountObject, QuasazoCOM.DomainObject) for the members
 * that QuasazoMailSrvProvider calls late-bound. The server's folder comes from the InstallDir value
 * of its registry key: a domain is a folder under InstallDir\config, the mail path is
 * InstallDir\mail, and accounts live in this process only. Tests hand these types to the provider
 * in place of the ProgID lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace QuasazoCOM
{
	static class Server
	{
		/// <summary>Accounts by domain; each account is its property table.</summary>
		public static readonly Dictionary<string, List<Dictionary<string, object>>> Accounts =
			new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);

		public static string InstallDir
		{
			get
			{
				foreach (string path in new string[] { @"SOFTWARE\IceWarp\IceWarp Server", @"SOFTWARE\IceWarp\Quasazo Mail Server" })
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
						if (key != null)
							return (string)key.GetValue("InstallDir");
				return null;
			}
		}

		public static string[] Domains
		{
			get
			{
				string config = Path.Combine(InstallDir, "config");
				if (!Directory.Exists(config))
					return new string[0];
				string[] dirs = Directory.GetDirectories(config);
				for (int i = 0; i < dirs.Length; i++)
					dirs[i] = Path.GetFileName(dirs[i]);
				Array.Sort(dirs);
				return dirs;
			}
		}

		public static bool HasDomain(string domain)
		{
			return Array.IndexOf(Domains, domain) >= 0;
		}

		public static List<Dictionary<string, object>> Of(string domain)
		{
			if (!Accounts.ContainsKey(domain))
				Accounts[domain] = new List<Dictionary<string, object>>();
			return Accounts[domain];
		}

		/// <summary>The account of domain whose mailbox is name, with or without "@domain".</summary>
		public static Dictionary<string, object> Find(string domain, string name)
		{
			if (!HasDomain(domain))
				return null;
			int at = name.IndexOf('@');
			if (at >= 0)
			{
				if (string.Compare(name.Substring(at + 1), domain, true) != 0)
					return null;
				name = name.Substring(0, at);
			}
			foreach (Dictionary<string, object> account in Of(domain))
				if (string.Compare((string)account["U_MAILBOX"], name, true) == 0)
					return account;
			return null;
		}
	}

	public class DomainList
	{
		[IndexerName("GetDomain")]
		public string this[int index]
		{
			get { return Server.Domains[index]; }
		}
	}

	public class APIObject : DomainList
	{
		/// <summary>Server settings; only the mail path is known here.</summary>
		[IndexerName("GetProperty")]
		public object this[string name]
		{
			get { return string.Compare(name, "C_System_Storage_Dir_MailPath", true) == 0 ? Path.Combine(Server.InstallDir, "mail") : null; }
		}

		public int GetDomainCount()
		{
			return Server.Domains.Length;
		}
	}

	public class DomainObject
	{
		private string m_name;

		public bool Open(string name)
		{
			m_name = name;
			return Server.HasDomain(name);
		}

		public object OpenAccount(string name)
		{
			Dictionary<string, object> account = Server.Find(m_name, name);
			return account == null ? null : new AccountObject(account, m_name);
		}
	}

	public class AccountObject
	{
		private Dictionary<string, object> m_props;
		private string m_domain;
		private List<Dictionary<string, object>> m_found;
		private int m_next;

		public AccountObject()
		{
		}

		internal AccountObject(Dictionary<string, object> props, string domain)
		{
			m_props = props;
			m_domain = domain;
		}

		[IndexerName("GetProperty")]
		public object this[string name]
		{
			get
			{
				object value;
				return m_props.TryGetValue(name.ToUpper(), out value) ? value : null;
			}
		}

		public void SetProperty(string name, object value)
		{
			m_props[name.ToUpper()] = value;
		}

		/// <summary>Opens the account "mailbox@domain".</summary>
		public bool Open(string name)
		{
			int at = name.IndexOf('@');
			m_props = at < 0 ? null : Server.Find(name.Substring(at + 1), name);
			m_domain = at < 0 ? null : name.Substring(at + 1);
			return m_props != null;
		}

		/// <summary>Starts a new account "mailbox@domain", stored by Save.</summary>
		public void New(string name)
		{
			int at = name.IndexOf('@');
			m_domain = name.Substring(at + 1);
			m_props = new Dictionary<string, object>();
			m_props["U_MAILBOX"] = name.Substring(0, at);
			foreach (string prop in new string[] { "U_TYPE", "U_ACCOUNTTYPE", "U_USEREMOTEADDRESS", "U_MAXBOX", "U_NULL", "U_RESPOND", "U_NOMAILLIST" })
				m_props[prop] = 0;
		}

		/// <summary>Stores a new account in its domain, mailbox named without the domain; the
		/// mail folder, relative to the mail path, is domain\mailbox\.</summary>
		public bool Save()
		{
			if (!Server.HasDomain(m_domain))
				return false;
			string mailbox = (string)m_props["U_MAILBOX"];
			if (mailbox.IndexOf('@') >= 0)
				m_props["U_MAILBOX"] = mailbox = mailbox.Substring(0, mailbox.IndexOf('@'));
			if (!m_props.ContainsKey("U_MAILBOXPATH"))
				m_props["U_MAILBOXPATH"] = m_domain + Path.DirectorySeparatorChar + mailbox + Path.DirectorySeparatorChar;
			if (!Server.Of(m_domain).Contains(m_props))
			{
				if (Server.Find(m_domain, mailbox) != null)
					return false;
				Server.Of(m_domain).Add(m_props);
			}
			return true;
		}

		public bool FindInit(string domain)
		{
			return FindInitQuery(domain, null);
		}

		/// <summary>Query: name='value', compared without case.</summary>
		public bool FindInitQuery(string domain, string query)
		{
			if (!Server.HasDomain(domain))
				return false;
			m_domain = domain;
			m_found = new List<Dictionary<string, object>>();
			foreach (Dictionary<string, object> account in Server.Of(domain))
			{
				if (query != null)
				{
					string[] parts = query.Split('=');
					object value;
					if (!account.TryGetValue(parts[0].Trim().ToUpper(), out value) || string.Compare(Convert.ToString(value), parts[1].Trim().Trim('\''), true) != 0)
						continue;
				}
				m_found.Add(account);
			}
			m_next = 0;
			return true;
		}

		public bool FindNext()
		{
			if (m_found == null || m_next >= m_found.Count)
				return false;
			m_props = m_found[m_next++];
			return true;
		}

		public void FindDone()
		{
			m_found = null;
		}
	}
}
