/*
 * Backs up and restores mail server accounts and messages by driving the server's COM API, account
 * and domain objects through late-bound reflection calls, with registry values supplying the
 * version and install folder. Account backup walks the domains with a FindInit/FindNext/FindDone
 * enumeration and turns each entry into a mailbox or list record, pulling list members from
 * domains, list files or an ODBC query. Message backup recurses through an account's mailbox
 * folder, reading .tmp and .imap files and attaching flags from each folder's imapindex.dat.
 * Restore creates missing accounts and writes each message as a new file, using a static counter
 * shared by all instances to find free names. The mailbox root and server version are cached after
 * the first lookup.
 */
namespace Merakmailsrvprovider
{
	using System;
	using System.IO;
	using System.Collections;
	using System.Data;
	using System.Data.Odbc;
	using System.Text;
	using System.Xml.Serialization;
	using System.Reflection;
	using MailMsgMigrMng;
	using Microsoft.Win32;

	/// <summary>
	///		Implements quasazo tools for mail migration 
	/// </summary>
	public class QuasazoMailSrvProvider : MailSrvProvider
	{
		/// <summary>
		/// Registry path under HKLM of the first known key that exists; it stays null when neither
		/// is present, and every registry lookup below reads from it.
		/// </summary>
		private static readonly string		s_quasazoSettingsRegistryPath;
		/// <summary>
		/// Sequence used to build restored message file names; it is static, so all provider
		/// instances share it, starting at 1 and growing only when a generated name is already
		/// taken.
		/// </summary>
		private static int					m_messageCount;

		/// <summary>
		/// COM types resolved from ProgIDs in the constructor; each is null when its ProgID is not
		/// registered, which Installed checks before any other use.
		/// </summary>
		private Type						apiClass;
		private Type						accountClass;
		private Type						domainClass;

		/// <summary>
		/// Tries the known keys in order and keeps the first one that opens read-only, so the first
		/// key wins when both exist.
		/// </summary>
		static QuasazoMailSrvProvider()
		{
			m_messageCount = 1;

			string [] knownPaths = new string [] { "SOFTWARE\\IceWarp\\IceWarp Server", "SOFTWARE\\IceWarp\\Quasazo Mail Server"};

			foreach ( string path in knownPaths )
			{
				using ( RegistryKey key = Registry.LocalMachine.OpenSubKey(path, false )  )
				{
					if ( key != null )
					{
						s_quasazoSettingsRegistryPath = path;
						break;
					}
				}
			}
		}

		/// <summary>
		/// default constructor
		/// </summary>
		public QuasazoMailSrvProvider() : base ( MailSrvProviderFlags.BACKUP_ACCOUNTS 
			| MailSrvProviderFlags.RESTORE_ACCOUNTS
			| MailSrvProviderFlags.BACKUP_MESSAGES
			| MailSrvProviderFlags.RESTORE_MESSAGE
			| MailSrvProviderFlags.CHECK_ACCOUNT)
		{
			// Type.GetTypeFromProgID returns null rather than throwing for an unregistered ProgID,
			// so construction succeeds even when the server is absent. Mono has no COM and throws
			// NotImplementedException instead; the types then stay null as for a missing ProgID.
			try
			{
			apiClass				= Type.GetTypeFromProgID ("QuasazoCOM.APIObject"); 
			accountClass			= Type.GetTypeFromProgID ("QuasazoCOM.AccountObject"); 
			domainClass				= Type.GetTypeFromProgID ("QuasazoCOM.DomainObject"); 
			}
			catch ( NotImplementedException )
			{
			}
		}

		/// <summary>
		///  Get current version of Quasazo mail server from the registry.
		/// </summary>
		/// <returns>version</returns>
		private static string getVersion()
		{
			// Reads the Version string value from the detected key; returns null when the key
			// cannot be opened.
			if ( s_quasazoSettingsRegistryPath == null )
				return null;
			using ( RegistryKey key = Registry.LocalMachine.OpenSubKey(s_quasazoSettingsRegistryPath) )
			{
				if ( key != null )
					return (string)key.GetValue("Version");
				else
					return null;
			}
		}

		/// <summary>
		/// Parsed server version, filled on the first getQuasazoVersion call and kept for the life of
		/// the process.
		/// </summary>
		private static Version m_quasazoVersion;
		
		/// <summary>
		/// Returns Quasazo version 
		/// </summary>
		private static  Version		getQuasazoVersion()
		{
			// A missing or unparsable version string is logged and replaced by 0.0, whose major of
			// 0 makes backupMailList use the older list property names.
			if ( m_quasazoVersion == null )
			{
				try
				{
					m_quasazoVersion = new Version ( getVersion() );
				}
				catch ( Exception e )
				{
					MailLogger.HandleException(e, false, true);
					m_quasazoVersion = new Version( 0, 0);
				}
			}
			return m_quasazoVersion;
		}

		/// <summary>
		///  Return Quasazo installation dir.
		/// </summary>
		private static string getInstallDir()
		{
			// Returns the InstallDir value; relative autoresponder and list file paths are
			// resolved under its config subfolder.
			if ( s_quasazoSettingsRegistryPath == null )
				return null;
			using ( RegistryKey key = Registry.LocalMachine.OpenSubKey(s_quasazoSettingsRegistryPath) )
			{
				if ( key != null )
					return (string)key.GetValue("InstallDir");
				else
					return null;
			}
		}

		/// <summary>
		/// Mailbox root, cached per instance after the first successful lookup.
		/// </summary>
		private string m_mailboxDir = null;

		/// <summary>
		///  Reads Mailbox directory from Object.
		/// </summary>
		/// <returns>mailbox dir</returns>
		private string getMailBoxDir()
		{
			if ( m_mailboxDir != null )
				return m_mailboxDir;

			// Asks the API object for the storage mail path, then for the older mail path
			// property, and only if both fail falls back to InstallDir plus "mail"; errors reading
			// either property are ignored so that the next source is tried.
			string result = null;
			object api = Activator.CreateInstance(apiClass);
			try
			{
				result = apiClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, api, new object[] { "C_System_Storage_Dir_MailPath" } ) as string;
			}
			catch ( Exception e )
			{
				MailLogger.IgnoreError( e );
			}				
			if ( result == null )
			{
				try
				{
					result = apiClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, api, new object[] { "C_MailPath" } ) as string;
				}
				catch ( Exception e )
				{
					MailLogger.IgnoreError( e );
				}				
			}
			if ( result == null )
			{
				result = getInstallDir();

				// The fallback requires the install folder to exist; a missing folder or an empty
				// result throws, and nothing is cached.
				if ( result == null || result == string.Empty || !Directory.Exists( result ) )
					throw new MailSrvProviderAccounException ("Can not find mailbox path (IntstallDir) ");

				if ( result != null )
					result = Path.Combine( result, "mail"	);

			}
			if ( result == null || result == string.Empty )
				throw new MailSrvProviderAccounException ("Can not find mailbox path ");
			
			m_mailboxDir = result;

			return m_mailboxDir;
		}

		/// <summary>
		/// Checks if Quasazo is installed
		/// </summary>
		public override bool Installed
		{
			get
			{
				try
				{
					// Reports installed only when all three COM types resolved and the registry
					// holds a version; any exception is logged at debug level and counts as not
					// installed.
					if ( apiClass == null || accountClass == null  || domainClass == null )
						return false;

					return ( ( getVersion() != null ) );
				}
				catch (Exception e)
				{
					MailLogger.Debug("QuasazoMailSrvProvider::Installed", e.Message);
				}
				
				return false;
			}
		}

		/// <summary>
		///  Returns module variant.
		/// </summary>
		public override string IdString
		{
			get { return "QuasazoMailServer"; }
		}

		/// <summary>
		///  Returns apllication version.
		/// </summary>
		public override string Version
		{
			get { return getVersion (); }
		}

		/// <summary>
		///  Returns module name and version.
		/// </summary>
		public override string DisplayName
		{
			get
			{
				// A null Version leaves nothing after "v." in the display name.
				return string.Format("{0} v.{1}", IdString, Version);
			}
		}

		/// <summary>
		/// Default module priority
		/// </summary>
		public override int Priotity
		{
			get { return 30; }
		}

		protected override void DoBackupAccounts(CAccountMng AccountMng)
		{
			try
			{
				// One account object serves the whole enumeration: FindInit positions it on a
				// domain, each FindNext loads the next entry into it, and FindDone ends the search
				// before the next domain.
				Object	api = Activator.CreateInstance(apiClass);
				Object	account = Activator.CreateInstance(accountClass);


				int cnt = (int)apiClass.InvokeMember ("GetDomainCount", BindingFlags.InvokeMethod, null, api, null);

				for ( int i = 0; i < cnt; ++ i )
				{
					object dom = apiClass.InvokeMember ("GetDomain", BindingFlags.GetProperty, null, api, new object[] { i } );
					if ( dom != null )
					{
						string domname = (string)dom;

						// The two demo domains are skipped by a case-insensitive name comparison.
						if ( string.Compare ( domname, "merakdemo.com", true ) == 0 )
						{
							MailLogger.Debug("Domain merakdemo.com skipped!");
							continue ;
						}
						if ( string.Compare ( domname, "icewarpdemo.com", true ) == 0 )
						{
							MailLogger.Debug("Domain icewarpdemo.com skipped!");
							continue ;
						}


						if ( true == (bool)accountClass.InvokeMember ("FindInit", BindingFlags.InvokeMethod, null, account, new object[] { domname } ) )
						{
							while ( true == (bool)accountClass.InvokeMember ("FindNext", BindingFlags.InvokeMethod, null, account, null ) )
							{
								// U_Type selects the handling: 0 goes through backupMailBox, 1
								// through backupMailList, and any other value is skipped.
								int type = (int)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "U_Type" } );

								if ( type == 0 )
								{
									// A failing mailbox is logged and the enumeration moves on;
									// failures in backupMailList are not caught here and end the
									// whole backup through the outer handler.
									try
									{
										backupMailBox ( AccountMng, account, domname );
									}
									catch ( Exception e )
									{
										MailLogger.Error ("QuasazoMailSrvProvider::DoBackupAccounts", e.Message);
										continue;
									}
								}
								else if ( type == 1 )
								{
									backupMailList( AccountMng, account, domname );
								}
							}

							accountClass.InvokeMember ("FindDone", BindingFlags.InvokeMethod, null, account, null );
						}
					}
				}

			}
			catch ( Exception e )
			{
				// Any error that escapes the loops is logged and rethrown wrapped, so the caller
				// sees the backup as failed.
				MailLogger.Error ("QuasazoMailSrvProvider::DoBackupAccounts", e.Message);
				throw new MailSrvProviderException ("QuasazoMailSrvProvider::DoBackupAccounts failed", e);
			}
		}

		private void backupMailBox(CAccountMng AccountMng, object account, string domname )
		{
			// U_Alias holds ';'-separated names; the first becomes the account address and the
			// rest become aliases, e.g. "john;j.doe" gives the address "john" and the alias
			// "j.doe".
			string s = (string)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "U_Alias" } );
			ArrayList addrs = new ArrayList();

			if ( s != null )
				addrs.AddRange( s.Split( ';' ) );

			// U_MailBox stays the address only when U_Alias is null, because any alias list
			// replaces it below.
			string addr = (string)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "U_MailBox" } );

			if ( addrs.Count > 0 )
			{
				addr = addrs[0].ToString();
				addrs.RemoveAt(0);
			}

			string pwd = (string)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "u_password" } );

			CMailAccount ma = AccountMng.Add ( addr, pwd, domname);

			// A password read back as "*" is treated as unavailable: the account keeps an empty
			// password and a warning is logged.
			if ( pwd == "*" )
			{
				ma.UserPassword = string.Empty;
				MailLogger.Warning(string.Format("Can not get password for account {0}.", ma.DisplayName));
			}

			foreach ( string alias in addrs )
				ma.AddMailAlias ( alias );

			// Forwarding comes from U_RemoteAddress when U_UseRemoteAddress is 1, otherwise from
			// U_ForwardTo; any non-null value turns forwarding on.
			if ( 1 == (int)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "U_UseRemoteAddress" } ) )
				ma.Forward  = (string)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "U_RemoteAddress" } );
			else
				ma.Forward  = (string)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "U_ForwardTo" } );

			if ( ma.Forward != null )
				ma.ForwardEnabled = true;

			// The quota is copied only when U_MaxBox is 1; U_MaxBoxSize is read as an int and
			// widened to long.
			if ( 1 == (int)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "U_MaxBox" } ) )
				ma.MailQuota = (long)(int)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "U_MaxBoxSize" } );			

			// A U_Null value of 1 clears PostBox; a failure reading it is logged and the rest of
			// the account is still backed up.
			try
			{
				if ( 1 == (int)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "U_Null" } ) )
					ma.PostBox = false;
			}
			catch ( Exception e )
			{
				MailLogger.Error("Cannot get 'u_null' property of mail user", e.Message );
			}
			
			int respond  = (int)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "U_Respond" } );

			// Any nonzero U_Respond enables the autoresponder, and the value 2 also limits replies
			// to one per day.
			ma.Responder.Enable = ( respond == 0 ) ? false : true;
 
			if ( respond == 2 ) // every day
				ma.Responder.DayLimit = 1;

			// The reply address and reply text are optional; any error in this block is handed to
			// the logger without failing the account.
			try
			{
				string replyFrom  = (string)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "U_ReplyFrom" } );

				if ( replyFrom != null && replyFrom != string.Empty )
					ma.Responder.ReplyTo = replyFrom;

				string answer  = (string)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "U_RespondWith" } );

				checkForDelimiter ( ref answer );

				if ( answer != null && answer != string.Empty )
				{
					// A relative reply file name resolves to
					// InstallDir\config\<domain>\autoresp\<name>; a file that does not exist is
					// logged and leaves the text body unset.
					if ( Path.IsPathRooted ( answer ) == false )
						answer = Path.Combine ( Path.Combine ( Path.Combine ( Path.Combine( getInstallDir(), "config" ), domname ), "autoresp" ), answer );

					if ( File.Exists ( answer ) == true )
					{
						using ( StreamReader reader = new StreamReader ( answer ) ) 
						{
							ma.Responder.TextBody = reader.ReadToEnd();
						}
					}
					else
					{
						MailLogger.Error(string.Format("Cannot find autoresponder file '{0}' for account '{1}'.", answer, ma.DisplayName));
					}
				}
			}
			catch ( Exception e )
			{
				MailLogger.HandleException ( e, false, true );	
			}
		}

		/// <summary>
		/// Trims the value and drops one trailing ';' together with the spaces before it, e.g. "
		/// list.txt ; " becomes "list.txt"; null and empty values pass through unchanged.
		/// </summary>
		private void checkForDelimiter ( ref string Line )
		{
			if ( Line != null && Line != string.Empty )
			{
				Line = Line.Trim ();
				if (Line.EndsWith(";") )
					Line = Line.Substring( 0, Line.Length-1 ).Trim ();
			}
		}

		private void backupMailList(CAccountMng AccountMng, object account, string domname )
		{
			// A list account takes its address from U_Alias and gets an empty password, and its
			// owner address, after checkEmail, becomes the list admin.
			string addr = (string)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "U_Alias" } );
			string senderAddress = (string)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "M_OwnerAddress" } );			
			int listSource = (int)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "M_SendAllLists" } );			

			senderAddress = checkEmail(senderAddress);

			CMailAccount ma = AccountMng.Add ( addr, string.Empty, domname);

			ma.MailListEnabled  = true;
			ma.SetMailListAdminMail ( senderAddress );

			// Before major version 8 the list file comes from M_MailingListFile and the same value
			// also serves as the ODBC setting; from 8 on, M_ListFile and M_ODBC are read
			// separately.
			string listfile = null;
			if ( getQuasazoVersion().Major < 8 )
				listfile = accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "M_MailingListFile" } ) as string;
			else
				listfile = accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "M_ListFile" } ) as string;

			checkForDelimiter ( ref listfile );

			string dsn = null;
			if ( getQuasazoVersion().Major < 8 )
				dsn = listfile;
			else
				dsn	= accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, account, new object[] { "M_ODBC" } ) as string;

			// The ODBC setting falls back to the list file value whenever M_ODBC is null or empty.
			if ( dsn == null || dsn == string.Empty )
				dsn = listfile;

			// M_SendAllLists picks the member source, and a value matched by no case adds no
			// members; errors while loading members are logged with the full exception and do not
			// propagate, so the account backup continues.
			try
			{
				switch ( (QuasazoListSource)listSource)
				{
					// The admin sources query across all domains (null domain) or only the list's
					// own domain, filtering on u_admin or u_domainadmin.
					case QuasazoListSource.Admins:
		
						loadListMembersFromDomain ( ma, null, "u_admin='1'" );
						break ;

					case QuasazoListSource.All:

						loadListMembersFromDomain ( ma, null, null );
						break ;

					case QuasazoListSource.Domain:
						loadListMembersFromDomain ( ma, domname, null );
						break ;

					case QuasazoListSource.DomainAdmins:
						loadListMembersFromDomain ( ma, domname, "u_domainadmin='1'" );
						break ;

					case QuasazoListSource.ListFile:
						loadListMembersFromFile ( ma, listfile );
						break ;

					case QuasazoListSource.ODBC:
						loadListMembersFromODBC (ma, dsn);
						break ;
				}
			}
			catch ( Exception e )
			{
				MailLogger.Error(string.Format("Error while reading list members for {0}", ma.DisplayName), e.ToString() );
			}
		}

		/// <summary>
		///  Load list Members from File.
		/// </summary>
		/// <param name="account">mail accaount</param>
		/// <param name="fileName">file name</param>
		private void loadListMembersFromFile ( CMailAccount account, string fileName )
		{
			// A relative file name resolves under InstallDir\config when the install folder is
			// known; each line goes through checkEmail before it is added, and a read error is
			// logged as a warning, keeping the members already added.
			if ( Path.IsPathRooted( fileName ) == false && getInstallDir() != null )
				fileName = Path.Combine ( Path.Combine( getInstallDir(), "config" ), fileName ) ;

			if ( File.Exists ( fileName ) )
			{
				try
				{
					using ( TextReader reader = new StreamReader ( fileName ) )
					{
						string line;
						while ( (line = reader.ReadLine()) != null )
						{
							account.AddMailListAddress ( checkEmail( line ) ) ;
						}
					}
				}
				catch ( Exception ex )
				{
					MailLogger.Warning ( string.Format("Error while reading list file '{0}' for maillist {1}", fileName, account.UserNameWithDomain), ex.Message );
				}
			}
			else
			{
				MailLogger.Warning ( string.Format("Can not find list file '{0}' for maillist {1}", fileName, account.UserNameWithDomain) );
			}
		}

		/// <summary>
		/// Loads list mebers:domain accounts
		/// </summary>
		/// <param name="domain">domain to look for. Null means all domains</param>
		/// <param name="query">optional query</param>
		private void loadListMembersFromDomain(CMailAccount account, string domain, string query )
		{
			// A null domain fans out: the method calls itself once per domain with the same query,
			// so the filter applies in every domain.
			if ( domain == null )
			{
				Object	api = Activator.CreateInstance(apiClass);
				int cnt = (int)apiClass.InvokeMember ("GetDomainCount", BindingFlags.InvokeMethod, null, api, null);

				for ( int i = 0; i < cnt; ++ i )
				{
					object dom = apiClass.InvokeMember ("GetDomain", BindingFlags.GetProperty, null, api, new object[] { i } );
					if ( dom != null && dom is string )
						loadListMembersFromDomain ( account, (string)dom, query );
				}
			}
			else
			{
				object accountObj = Activator.CreateInstance(accountClass);

				// With a query the search uses FindInitQuery, otherwise FindInit; if the search
				// cannot start, the error is logged and that domain adds no members.
				if ( query != null )
				{
					if ( (bool)accountClass.InvokeMember ("FindInitQuery", BindingFlags.InvokeMethod, null, accountObj, new object[] { domain, query } ) == false )
					{
						MailLogger.Error ( string.Format("FindInitQuery failed for account{0}, domain {1}, query={2}", account.DisplayName, domain, query));
						return ;
					}
				}
				else 
				{
					if ( (bool)accountClass.InvokeMember ("FindInit", BindingFlags.InvokeMethod, null, accountObj, new object[] { domain } ) == false )
					{
						MailLogger.Error ( string.Format("FindInit failed for account{0}, domain {1}", account.DisplayName, domain));
						return;
					}
				}

	
				while ( (bool)accountClass.InvokeMember ("FindNext", BindingFlags.InvokeMethod, null, accountObj, null ) == true )
				{
					string mailaddr = (string)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, accountObj, new object[] { "U_MailBox" } );
					int acctype = (int)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, accountObj, new object[] { "U_Type" } );

					// Only type 0 accounts whose U_NoMailList is 0 are added, and a bare name such
					// as "john" gets "@" and the domain name appended.
					if ( acctype == 0 ) 
					{
						int inList	= (int)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, accountObj, new object[] { "U_NoMailList" } );
						if ( inList == 0 )
						{
							if ( mailaddr.IndexOf ( '@' ) < 0 )
								mailaddr += '@' + domain;

							account.AddMailListAddress ( mailaddr );
						}
					}
				}

				accountClass.InvokeMember ("FindDone", BindingFlags.InvokeMethod, null, accountObj, null );
			}
		}

		/// <summary>
		/// Read members from ODBC
		/// </summary>
		private void loadListMembersFromODBC ( CMailAccount account, string ODBCstr )
		{
			// The setting is cut at the first '|' and split on commas into DSN, user, password and
			// query, and an empty user or password part is left out of the connection string; for
			// example "members,,,SELECT mail FROM list" connects with "DSN=members" and adds the
			// first column of each returned row.
			if ( ODBCstr != null && ODBCstr != string.Empty )
			{
				int idx = ODBCstr.IndexOf('|');
				if ( idx > 0 )
					ODBCstr = ODBCstr.Substring(0, idx);

				// Only the first comma-separated part is logged, so the user, password and query
				// do not appear in the log.
				MailLogger.Debug(string.Format("loadListMembersFromODBC for {0}, odbc={1}", account.DisplayName, ODBCstr.Split(',')[0]));

				string[] args = ODBCstr.Split(',');
				string s		= "DSN=" + args[0];
				
				if ( args[1] != string.Empty )
					s += ";USER=" + args[1];

				if ( args[2] != string.Empty )
					s += ";PWD=" + args[2];

				using ( OdbcConnection dbc = new OdbcConnection (s) )
				{
					dbc.Open();

					using ( OdbcCommand dbCmd  = new OdbcCommand ( args[3], dbc) )
					using ( OdbcDataReader reader = dbCmd.ExecuteReader() )
					{
						while ( reader.Read () )
						{
							account.AddMailListAddress( reader.GetString(0) );
						}
					}
				}
			}
			else
				MailLogger.Debug(string.Format("loadListMembersFromODBC for {0} failed because odbc string is empty", account.DisplayName, ODBCstr));
		}
	
		/// <summary>
		/// Check for email for corectness.
		/// </summary>
		private string checkEmail( string address )
		{
			// Every owner address and list file line passes through CMailAccount.CheckEmail before
			// it is stored.
			return CMailAccount.CheckEmail( address );
		}

		protected override bool DoCheckAccount(CMailAccount MailAccount)
		{
			// An account exists when any of OpenAccount's lookup paths finds it.
			return OpenAccount (MailAccount) != null ;
		}

		/// <summary>
		/// open domain
		/// </summary>
		protected object OpenDomain( string domainname )
		{
			// Returns a domain object only when its Open call succeeds; otherwise returns null.
			object	domain = null;

			domain = Activator.CreateInstance(domainClass);

			object[] args = new object[] { domainname };
			if ( false == (bool)domainClass.InvokeMember ("Open", BindingFlags.InvokeMethod, null, domain, args) )
				domain = null;

			return domain ;
		}

		/// <summary>
		/// Open account
		/// </summary>
		protected object OpenAccount ( CMailAccount MailAccount )
		{
			object	accountObj = null;
			// When the domain opens, the account is looked up there first by its name without the
			// domain, then by its name with the domain.
			object	domainObj = OpenDomain ( MailAccount.DomainName );

			if ( domainObj != null )
			{
				accountObj = domainClass.InvokeMember ("OpenAccount", BindingFlags.InvokeMethod, null, domainObj, new string[] { MailAccount.UserNameWithoutDomain } );

				if ( accountObj == null )
					accountObj = domainClass.InvokeMember ("OpenAccount", BindingFlags.InvokeMethod, null, domainObj, new string[] { MailAccount.UserNameWithDomain } );
			}
			else
			{
				// When the domain cannot be opened, the account object tries Open with the user
				// name; if that fails, each domain is opened in turn until one yields the account,
				// and null means that no path found it.
				bool ok = true;

				accountObj	= Activator.CreateInstance(accountClass);
			
				if ( false == (bool)accountClass.InvokeMember ("Open", BindingFlags.InvokeMethod, null, accountObj, new string[] { MailAccount.UserName }) )
				{
					ok = false;
					accountObj = null;

					Object	api = Activator.CreateInstance(apiClass);

					int cnt = (int)apiClass.InvokeMember ("GetDomainCount", BindingFlags.InvokeMethod, null, api, null);

					for ( int i = 0; i < cnt && !ok; ++i )
					{
						object dom = apiClass.InvokeMember ("GetDomain", BindingFlags.GetProperty, null, api, new object[] { i } );

						if ( dom != null )
						{
							string domainname = (string)dom;

							domainObj = OpenDomain ( domainname );

							if ( domainObj != null )
								accountObj = domainClass.InvokeMember ("OpenAccount", BindingFlags.InvokeMethod, null, domainObj, new string[] { MailAccount.UserName } );

							if ( accountObj != null )
								ok = true;
						}
					}
				}			
			
				if ( !ok )
					accountObj = null;
			}

			return accountObj;
		}


		/// <summary>
		///  Gets IMAP4 mail folder.
		/// </summary>
		private string  getMailAccountFolder ( CMailAccount MailAccount, out bool IsIMap )
		{
			IsIMap = false;

			string	mailbox  = getMailBoxDir ();
			object	accountObj = OpenAccount ( MailAccount );
			string	mailFolder = string.Empty;

			if ( accountObj != null )
			{
				// U_MailBoxPath may be rooted or relative to the mailbox root, and an account type
				// of 1 or 2 marks the folder as IMAP.
				mailFolder = (string)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, accountObj, new string[] { "U_MailBoxPath" } );

				int	type = (int)accountClass.InvokeMember ("GetProperty", BindingFlags.GetProperty, null, accountObj, new string[] { "U_AccountType" } );

				IsIMap = ( type == 2 || type == 1 );
			}

			// An account that cannot be opened or has no mailbox path ends in an exception rather
			// than returning the bare mailbox root.
			if ( mailFolder == null || mailFolder == string.Empty )
				mailbox = null;
			else if ( Path.IsPathRooted ( mailFolder ) )
				mailbox = mailFolder;
			else
				mailbox = Path.Combine ( mailbox, mailFolder );

			if ( mailbox == null || mailbox == string.Empty )
				throw new MailSrvProviderAccounException(string.Format ("Can not find mailbox path for account {0} on {1}", MailAccount.DisplayName, DisplayName));
			
			return mailbox;
		}


		protected override void DoBackupMessages(CMailAccount MailAccount, CDumper Dumper)
		{
			bool	IsIMap;
			int		msgCount = 0;
			int     errCount = 0;
			// A missing mailbox folder is not an error, and its count of zero is still logged;
			// each unreadable message raises errCount, and any error fails the account only after
			// all readable messages were dumped.
			string	mailbox  = getMailAccountFolder ( MailAccount, out IsIMap );

			if ( Directory.Exists ( mailbox ) )
				doBackupMessages ( mailbox, null, ref msgCount, ref errCount, MailAccount, Dumper );

			base.LogMessageCount ( msgCount, MailAccount );
			if ( errCount > 0 )
				throw new MailSrvProviderException ( Translator.Format("ERR_ACOUNT_HAS_ERROR", MailAccount ));
		}

		private Hashtable doLoadImapFlags ( string path )
		{
			// Each line of the folder's imapindex.dat is split on commas, and the lowercased first
			// field maps to the integer in the third; lines with fewer than three fields are
			// skipped, the first entry for a repeated name wins, a non-numeric third field is
			// dropped silently, and a missing file yields an empty table.
			Hashtable tbl = new Hashtable();

			path = Path.Combine ( path, "imapindex.dat" );

			if ( File.Exists ( path ) )
			{
				try
				{
					using ( StreamReader reader = new StreamReader ( path ) )
					{
						string line;
						while ( ( line = reader.ReadLine()) != null)
						{
							string[] args = line.Split(',');
							if ( args.Length >= 3 )
							{
								if ( tbl.Contains ( args[0].ToLower() ) == false )
								{
									try
									{
										tbl.Add( args[0].ToLower(), int.Parse ( args[2] ) );
									}
									catch ( Exception ei )
									{
										if ( ei is FormatException == false )
											MailLogger.HandleException (ei, false, true);
									}
								}
							}
						}
					}
				}
				catch ( Exception e )
				{
					MailLogger.HandleException (e, false, true);
				}
			}

			return tbl;
		}

		private void	doBackupMessages ( string root, string imapPath, ref int msgCount, ref int errCount, CMailAccount MailAccount, CDumper Dumper)
		{
			// Flags are loaded per folder, then the .tmp and .imap files are dumped, then each
			// subfolder is walked recursively; imapPath is the folder path relative to the account
			// root, null for the root, "Sent" for root\Sent and "Sent\Old" for root\Sent\Old.
			MailLogger.Debug (string.Format("backup folder '{0}'", root ));

			Hashtable imapFlags = doLoadImapFlags ( root );

			string[] files = Directory.GetFiles ( root, "*.tmp" );

			if ( files.Length > 0 )
				doBackupMessages ( files, imapPath, imapFlags, ref msgCount, ref errCount, MailAccount, Dumper );  

			files = Directory.GetFiles ( root, "*.imap" );

			if ( files.Length > 0 )
 				doBackupMessages ( files, imapPath, imapFlags, ref msgCount, ref errCount, MailAccount, Dumper );  


			string[] dirs = Directory.GetDirectories ( root );
			foreach ( string dir in dirs )
 			{
				if ( imapPath == null )
					doBackupMessages( dir, Path.GetFileName (dir), ref msgCount, ref errCount, MailAccount, Dumper );
				else
					doBackupMessages( dir, Path.Combine ( imapPath, Path.GetFileName ( dir ) ), ref msgCount, ref errCount, MailAccount, Dumper );
			}
		}

		private CIMAP4MailMessageFlags mailMessageFlagsFromInt ( int value )
		{
			// Bits map as 0x02 Answered, 0x04 Flagged, 0x08 Deleted and 0x10 Seen, and other bits
			// are ignored; for example 18 (0x12) gives Seen and Answered.
			CIMAP4MailMessageFlags result = CIMAP4MailMessageFlags.None;

			if ( (value & 0x02) != 0 )
				result |= CIMAP4MailMessageFlags.Answered;
			if ( (value & 0x04) != 0 )
				result |= CIMAP4MailMessageFlags.Flagged;
			if ( (value & 0x08) != 0 )
				result |= CIMAP4MailMessageFlags.Deleted;
			if ( (value & 0x10) != 0 )
				result |= CIMAP4MailMessageFlags.Seen;

			return result ;
		}

		private void	doBackupMessages ( string[] files, string imapPath, Hashtable imapFlags, ref int msgCount, ref int errCount, CMailAccount MailAccount, CDumper Dumper)
		{
			foreach ( string mf in files )
			{
				if ( File.Exists ( mf ) )
				{
				
					// CheckBreak runs before each message, and the counter is raised before
					// reading, so a failed message keeps its number in the log.
					CheckBreak();
					++ msgCount;

					try
					{
						using ( FileStream fs = new FileStream ( mf, FileMode.Open ) )
						{
							string	fname = Path.GetFileNameWithoutExtension ( mf );
							CIMAP4MailMessage msg = new CIMAP4MailMessage ( fname );							

							if ( imapPath != null )
								msg.SetFolderName ( imapPath );

							// The flag key is the lowercased file name up to the first '-', e.g.
							// "ABC123-0001.imap" looks up "abc123".
							string	key = Path.GetFileNameWithoutExtension ( mf ).ToLower();

							int i = key.IndexOf('-');

							if ( i > 0 )
								key = key.Substring ( 0, i );
							
							if ( imapFlags.ContainsKey ( key ) )
								msg.MailMessageFlags = mailMessageFlagsFromInt( (int)imapFlags[key] );

							fs.Position = 0;

							// The bytes before the first LF, minus the final byte, are read as
							// ASCII and stripped of leading zeros, and the stream stays past that
							// line only if the file name ends with the result; e.g. the first line
							// "0001A\r\n" in file "x0001A" gives "1A", so the body starts on the
							// second line, while any other case restarts reading at 0.
							ArrayList bytes = new ArrayList(256);

							byte ch = 0;

							while ( fs.Position < fs.Length && ( ch = (byte)fs.ReadByte() ) != 0x0A )
							{
								bytes.Add ( ch );
							}

							if ( ch == 0x0A )
							{
								string len = new string ( Encoding.ASCII.GetChars ( (byte[])bytes.ToArray(typeof(byte)), 0, bytes.Count - 1 ) );

								while ( len.StartsWith("0") )
									len = len.Substring(1, len.Length- 1 );

								if ( len == string.Empty || fname.EndsWith ( len ) == false )
									fs.Position = 0;
							}
							else
								fs.Position = 0;

							msg.LoadBodyFromStream ( fs );
							Dumper.DumpMessage ( msg );

							LogMessageReaded ( msgCount, MailAccount );
						}
					}
					catch ( Exception e )
					{
						MailLogger.Error (e.Message);
						LogReadMessageFailed ( msgCount, MailAccount );
						++ errCount;
					}
				}
			}
		}

		protected override void DoRestoreMessage(CMailAccount MailAccount, CMailMessage MailMessage)
		{
			bool IsIMap;			
			string	root = getMailAccountFolder ( MailAccount, out IsIMap );
			
			// IMAP accounts receive messages in the inbox subfolder, which is created when
			// missing.
			if ( IsIMap )
				root = Path.Combine ( root, "inbox" );

			Directory.CreateDirectory ( root );

			string	fname = null;

			// try to get UID from message,
			if ( MailMessage.HasUID )
			{
				// With a UID, the file is named after it with .imap or .tmp by account type; if
				// that file already holds the same message, the restore is logged as a duplicate
				// and skipped.
				fname = Path.Combine( root, MailMessage.GetValidFileNameUID() );
				if ( IsIMap )
					fname += ".imap";
				else
					fname += ".tmp";

				if ( MailMessage.CompareMessages ( fname ) == true )
				{
					MailMessage.LogDuplicateMessage ( MailAccount );
					return ;				
				}
			}

			if ( fname == null )
				fname = Path.Combine( root, getMessageFileName ( IsIMap ) );
			
			// A taken name, whether from the UID or generated, is replaced by generated names,
			// raising the shared counter each time until one is free; CreateNew then refuses to
			// overwrite a file that appears in between.
			while ( File.Exists ( fname ) )
			{
				++ m_messageCount;
				fname = Path.Combine( root, getMessageFileName ( IsIMap ) );
			}

			using ( FileStream fs = new FileStream ( fname, FileMode.CreateNew ) )
			{
				byte[] data = MailMessage.AsRfc822;
				fs.Write ( data, 0, data.Length );
			}
		}

		private string getString ( string s, int len)
		{
			// Left-pads with zeros to len characters and returns longer strings unchanged, e.g.
			// ("1A", 5) gives "0001A".
			while ( s.Length < len )
				s = '0' + s;

			return s;
		}


		private string getMessageFileName( bool isImap )
		{
			// Names start with today's date as yyyyMMdd; IMAP names add the counter as five hex
			// digits plus "-00000000.imap", and others add it as eight decimal digits plus ".tmp",
			// so a counter of 26 gives <date>0001A-00000000.imap or <date>00000026.tmp.
			string fname = DateTime.Today.ToString ("yyyyMMdd");

			if ( isImap )
				fname += getString(m_messageCount.ToString("X"), 5) + "-00000000.imap";
			else
				fname += getString(m_messageCount.ToString(), 8) + ".tmp";

			return fname;
		}

		protected override void DoRestoreAccounts(CAccountMng AccountMng)
		{
			// Only accounts that OpenAccount cannot find are created, as u_type 0 mailboxes with
			// the stored password and the user name as mailbox; any failure, including a domain
			// that cannot be opened, is logged and the loop moves on to the next account.
			for ( int i = 0; i < AccountMng.Count; ++ i )
			{
				try
				{
					if ( DoCheckAccount(AccountMng[i]) == false )
					{
						object domainObj = OpenDomain ( AccountMng[i].DomainName );

						if ( domainObj != null )
						{
							object	accountObj = Activator.CreateInstance(accountClass);
							accountClass.InvokeMember ("New", BindingFlags.InvokeMethod, null, accountObj, new string[] { AccountMng[i].UserName } );
							accountClass.InvokeMember ("SetProperty", BindingFlags.InvokeMethod, null, accountObj, new object[] { "u_password", AccountMng[i].UserPassword } );
							accountClass.InvokeMember ("SetProperty", BindingFlags.InvokeMethod, null, accountObj, new object[] { "u_type", 0 } );
							accountClass.InvokeMember ("SetProperty", BindingFlags.InvokeMethod, null, accountObj, new object[] { "u_mailbox", AccountMng[i].UserName } );
				
							if ( (bool)accountClass.InvokeMember ("Save", BindingFlags.InvokeMethod, null, accountObj, null) == false )
								throw new MailSrvProviderException(string.Format("Failed to create {0} mailbox", AccountMng[i].DisplayName ));
							else
								MailLogger.Info ( string.Format("Mailbox {0} was created", AccountMng[i].DisplayName) );
						}
						else
						{
							throw new MailSrvProviderException(string.Format("Failed to create {0} mailbox. Can not open domain {1}.", AccountMng[i].DisplayName, AccountMng[i].DomainName));
						}
					}
					else
					{
						MailLogger.Info ( string.Format("Mailbox {0} already exists", AccountMng[i].DisplayName) );						
					}
				}
				catch ( Exception e )
				{
					MailLogger.Error ("MailEnableSrvProvider::DoRestoreAccounts", e.Message);	
				}
			}
		}

		/// <summary>
		/// COM objects are created per call and not kept in fields, so there is nothing to release
		/// here.
		/// </summary>
		public override void CloseObjects()
		{
		}

		protected override void doStopMailServer()
		{
			// Passes five service names, one after another in this order, to the base class
			// helper.
			stopMailServerService ( "Quasazo Mail Server SMTP" );
			stopMailServerService ( "Quasazo Mail Server POP3 / IMAP" );
			stopMailServerService ( "Quasazo Instant Messaging Server" );
			stopMailServerService ( "Quasazo GroupWare Server" );
			stopMailServerService ( "Quasazo Mail Server Web / Control" );
		}
	}
}
