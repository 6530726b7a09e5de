/*
 * Shared static helpers that flatten mailbox account lists into one XML form, pick the mail
 * provider id from a registry value, and build account lists with passwords by querying the panel
 * database. LoadConfig loads settings and mail providers, and InitLoggers registers a console
 * progress writer and two file writers. Once registered, ProgressLogger sends log events back
 * through the report methods, which write UTF-8 lines to standard output. m_FormatOutput is shared
 * by both paths: it adds a lone "." line after each report and doubles any content line that is
 * itself ".".
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;

using psaobsolete;
using Microsoft.Win32;

using MailMsgMigrMng;

namespace PsaMailBackupRestoreCommon
{
#region class Utils
	public class Utils
	{
		private const string c_platformConfigSection = "Platforms";
        /// <summary>
        /// Override for LogDirectory; while null, the path is derived from the work directory on
        /// each read.
        /// </summary>
        private static string m_logDirecrory = null;
		/// <summary>
		/// Lets a reader tell message ends from content: report ends each message with a "." line,
		/// and consoleWriteUT8 sends a content line of "." as "..".
		/// </summary>
		static public bool m_FormatOutput = false;
		/// <summary>
		/// Reads an Accounts root holding Domain elements with Account children, and writes a flat
		/// Accounts list whose Account elements carry Name, Pwd, Domain and, when present,
		/// StoredDomain. Example: &lt;Accounts LoadfromDump="true"&gt;&lt;Domain
		/// Name="a.com"&gt;&lt;Account Name="x" Pwd="p"/&gt;&lt;/Domain&gt;&lt;/Accounts&gt; gives
		/// loadFromDump true and &lt;Account Name="x" Pwd="p" Domain="a.com"/&gt;. domainLists gets
		/// each Domain Name in document order, duplicates included.
		/// </summary>
		public static string ConvertAccountInfo(string accountInfo, out bool loadFromPlesk, out bool loadFromDump, out ArrayList domainLists)
		{
			if ( accountInfo == null )
				throw new ArgumentNullException("accountInfo");
			domainLists = new ArrayList();
            loadFromDump = false;
            loadFromPlesk = false;

			StringReader    srd = new System.IO.StringReader(accountInfo);
			XmlTextReader   rd = new XmlTextReader(srd);

			StringWriter	swr = new StringWriter();
			XmlTextWriter	wr = new XmlTextWriter(swr);


			wr.WriteStartDocument();
			wr.WriteStartElement("Accounts");
			string              domainName= null;
			string              domainStoredName=null;
			// Elements count only between the start and end of Accounts; anything before or after
			// it is not copied.
			bool                readingAccounts = false;
			while( rd.Read())
			{
				if( rd.NodeType == XmlNodeType.Element)
				{
					if( readingAccounts )
					{
						if( rd.Name == "Domain" )
						{
							domainName = rd.GetAttribute("Name");
							domainStoredName = rd.GetAttribute("StoredName");
							domainLists.Add(domainName);
						}
						else if( rd.Name == "Account" && domainName != null)
						{
							// Account elements outside any Domain are skipped, because domainName
							// is null there.
							wr.WriteStartElement("Account");
							wr.WriteAttributeString("Name", rd.GetAttribute("Name"));
							wr.WriteAttributeString("Pwd",  rd.GetAttribute("Pwd"));
							wr.WriteAttributeString("Domain",  domainName);
							if( domainStoredName != null )
								wr.WriteAttributeString("StoredDomain", domainStoredName);
							wr.WriteEndElement();
						}
					}
					else
					{
						if( rd.Name == "Accounts")
						{
							readingAccounts = true;
                            // The case-insensitive compare against "True" accepts "true" or "TRUE"
                            // but not "1"; a missing attribute gives null, which never matches, so
                            // the flag stays false.
                            loadFromPlesk = String.Compare(rd.GetAttribute("LoadfromPlesk"), true.ToString(), true) == 0;
                            loadFromDump = String.Compare(rd.GetAttribute("LoadfromDump"), true.ToString(), true) == 0;
						}
					}
				}
				else if( rd.NodeType == XmlNodeType.EndElement)
				{
					if( rd.Name == "Domain")
					{
						// Clearing both names at the end of a Domain keeps later Account elements
						// from being tagged with the previous domain.
						domainName = null;
						domainStoredName = null;
					}
					if( rd.Name == "Accounts")
					{
						readingAccounts = false;
					}
				}
			}


			// The output always has an Accounts root, even when the input had none and no accounts
			// were copied.
			wr.WriteEndElement();
			wr.WriteEndDocument();
			wr.Flush();
			wr.Close();

			return swr.ToString();
		}

		/// <summary>
		/// Reads trimmed lines and joins them, each ended by a line feed, until the text parses as
		/// one complete document or the input ends. Incomplete text makes the parser throw; that is
		/// caught and another line is read. Example: "&lt;Accounts&gt;" fails, "&lt;Domain
		/// Name='a'/&gt;" fails, then "&lt;/Accounts&gt;" leaves root and last tag both Accounts,
		/// so reading stops.
		/// </summary>
		public static string ReadXmlFromConsole()
		{
            MailLogger.Debug("ReadXmlFromConsole start");
			string res = string.Empty;
			bool finish = false;
			while(!finish)
			{
                string line = Console.ReadLine();
                if (line == null)
                    break;
                res += line.Trim() + "\n";
                MailLogger.Debug("ReadXmlFromConsole read line");

				try
				{
					StringReader    srd = new System.IO.StringReader(res);
					XmlTextReader   rd = new XmlTextReader(srd);

					string          rootTagName = null;
					string          curTagName = null;

					while( rd.Read())
					{
						if( rd.NodeType == XmlNodeType.Element)
						{
							if( rootTagName == null )
								rootTagName = rd.Name;
							curTagName = rd.Name;
						}
						if( rd.NodeType == XmlNodeType.EndElement )
							curTagName = rd.Name;
					}
					// A self-closing root such as <Accounts/> also finishes at once, since its
					// start tag is both the first and the last tag seen.
					finish = rootTagName != null && rootTagName == curTagName;
				}
				catch(Exception e)
				{
                    MailLogger.IgnoreError(e);
				}
			}
            MailLogger.Debug("ReadXmlFromConsole end");
			return res;
		}
		/// <summary>
		/// Returns a provider id from the file name of the registered mail DLL. The path is cut to
		/// its file name and lowercased, so folder and case don't affect the prefix match. It
		/// returns an empty string when the key or value is missing or the prefix is unknown.
		/// </summary>
		public static string GetMailProviderInfoFromPlesk()
		{
			string providerId = string.Empty;
			using( RegistryKey regPleskKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PLESK\PSA Config\Config") )
			{
				if( regPleskKey != null )
				{
					string val = regPleskKey.GetValue("MAIL_PROVIDERW_DLL") as string;
					if( val != null )
					{
						val = Path.GetFileName(val).ToLower();
	                    MailLogger.Debug("Plesk MAIL_PROVIDERW_DLL = " + val);
						if(val.StartsWith("mailenable"))
							providerId = "MailEnable";
						else if( val.StartsWith("smartermail"))
							providerId = "SmarterMail";
						else if( val.StartsWith("quasazo"))
							providerId = "QuasazoMailServer";
						else if( val.StartsWith("mdaemon"))
							providerId = "MDaemon";
						else if( val.StartsWith("hmail"))
						{
							// This branch returns directly: "hMail3" when GetProvider returns a
							// provider by that name, otherwise "hMail4".
							if( MailSrvProvider.GetProvider("hMail3", true) != null)
								return "hMail3";
							else
								return "hMail4";
						}
						else if( val.StartsWith("cgpprov"))
							providerId = "Communigate Pro";
						else
	                        MailLogger.Error("Unknown Plesk mail provider", val);
					}
					else
					{
	                    MailLogger.Error("Can not get Plesk MAIL_PROVIDERW_DLL value");
					}
				}
			}
			return providerId;

		}
		/// <summary>
		/// Passes parameter names and credentials only for "hMail4", and only when the stored
		/// hmail_password is non-empty. For every other id, or with no password, both arrays stay
		/// null.
		/// </summary>
		public static void SetMailProviderInfoFromPlesk(string ProviderIdString)
		{
            MailLogger.Info(string.Format("Select mail provider '{0}' form Plesk", ProviderIdString));
            string[] tmpProviderParams = null;
            string[] tmpProviderAuth = null;
            if (ProviderIdString == "hMail4")
            {
                // Called before any database object is created, in the same order as in
                // GetAccountInfoFromPlesk.
                psa.getInstance();
                ForeignMigratorCore.Logger.Logger.Debug("Load provider information from Plesk");
				string hmailPassword = null;
				using( PSAMySQLDatabase db = new PSAMySQLDatabase() )
				{
					hmailPassword = db.getParam("hmail_password");
				}
				if( hmailPassword != null && hmailPassword != string.Empty)
				{
					tmpProviderParams = new string[] {"LoginName", "LoginPassword"};
					using( PSAMySQLDatabase db1 = new PSAMySQLDatabase() )
					{
						tmpProviderAuth = new string[] {"Administrator", db1.getParam("hmail_password") };
					}
				}
			}
            MailMigratorMng.SetMailProviderParameters(ProviderIdString, tmpProviderParams, tmpProviderAuth);
		}
		/// <summary>
		/// For each domain name, finds a domain row by name or display name, then writes one
		/// Account element per mailbox row with postbox 'true', taking the password from the joined
		/// accounts row. Domain is the name stored in the row, not necessarily the name passed in.
		/// Names with no matching row add nothing.
		/// </summary>
		public static string GetAccountInfoFromPlesk(ArrayList Domains)
		{
			psa.getInstance();
            ForeignMigratorCore.Logger.Logger.Debug("Load account info from Plesk");
			StringWriter	swr = new StringWriter();
			XmlTextWriter	wr = new XmlTextWriter(swr);

			wr.WriteStartDocument();
			wr.WriteStartElement("Accounts");
			using( PSAMySQLDatabase db = new PSAMySQLDatabase() )
			{
				foreach(string domainName in Domains)
				{
					// Backslashes and single quotes are doubled so the name can sit inside the
					// quoted literal below; a null name is formatted as an empty string.
					string escapedName = domainName == null ? null : domainName.Replace("\\", "\\\\").Replace("'", "''");
					using(PSAMySQLRecordSet recDomain = db.query(string.Format("select id, name from domains where name='{0}' or displayName='{0}'", escapedName)))
					{
						// Only the first matching domain row is read.
						if( recDomain.next() )
						{
							string domainId = recDomain[0];
							string domName = recDomain[1];
							using( PSAMySQLRecordSet recMailBoxes = db.query(string.Format("select mail.id, mail.mail_name, accounts.password from mail, accounts where dom_id={0} and postbox='true' and accounts.id=mail.account_id", domainId)))
							{
								while(recMailBoxes.next())
								{
									wr.WriteStartElement("Account");
									wr.WriteAttributeString("Name", recMailBoxes[1]);
									wr.WriteAttributeString("Pwd" , recMailBoxes[2]);
									wr.WriteAttributeString("Domain" , domName);
									wr.WriteEndElement();
								}
							}
						}
					}
				}
			}
			// WriteEndDocument also closes the open Accounts element, so no separate
			// WriteEndElement is needed.
			wr.WriteEndDocument();
			wr.Flush();
			wr.Close();

			return swr.ToString();
		}

		


		/// <summary>
		/// Loads the platform config section first, then reads the migrator settings from it, then
		/// loads mail providers from the application base directory.
		/// </summary>
		public static void LoadConfig()
		{
			//Load platforms config
			System.Configuration.ConfigurationSettings.GetConfig(c_platformConfigSection);
			MailMigratorConfig.ReadConfig(ForeignMigratorEngineCore.Configuration.PlatformsConfig.GetConfig("{10FB3A3D-BBCC-4270-9B67-28024D279180}"));
			
			// Load providers
			MailSrvProvider.LoadMailProviders(AppDomain.CurrentDomain.BaseDirectory, true);
		}

        public static string LogDirectory
        {
            get
            {
                if (m_logDirecrory != null)
                {
                    return m_logDirecrory;
                }
                return Path.Combine(ForeignMigratorCore.MigratorConfig.WorkDirectory, "logs");
            }
            set
            {
                m_logDirecrory = value;
            }
        }

		/// <summary>
		/// Registers the progress writer first, then makes sure the log directory exists. The tech
		/// log is deleted so each run starts it fresh, and the admin log is renamed to keep
		/// history. If any step throws, the rest are skipped, and writers already added stay
		/// registered.
		/// </summary>
		public static void InitLoggers()
		{
			try
			{
                ForeignMigratorCore.Logger.AbstractLogWriter lw;
                lw = new ProgressLogger("Progress");
                ForeignMigratorCore.Logger.Logger.AddLogWriter(lw);
				
				string logDir = LogDirectory;
				if( !Directory.Exists(logDir) )
					Directory.CreateDirectory(logDir);
				
				string tlp = Path.Combine(logDir, "PSAMail.tech.log");
				if( File.Exists(tlp))
					File.Delete(tlp);
				
				lw = new ForeignMigratorCore.Logger.TraceFileLogWriter("FileTrace", tlp);
                ForeignMigratorCore.Logger.Logger.AddLogWriter(lw);
				
				tlp = Path.Combine(logDir, "PSAMail.log");
				savePreviousLogToAnotherFile(tlp);

				lw = new ForeignMigratorCore.Logger.AdminFileLogWriter("FileAdmin", tlp);
                ForeignMigratorCore.Logger.Logger.AddLogWriter(lw);
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// Renames an existing log to name_&lt;creation hour stamp&gt;[n].ext, with n one above the
		/// highest bracket number among files with the same prefix. Example: with
		/// PSAMail_&lt;stamp&gt;[1].log and [3].log present, PSAMail.log moves to
		/// PSAMail_&lt;stamp&gt;[4].log.
		/// </summary>
		private static void savePreviousLogToAnotherFile(string logPath)
		{
			if( File.Exists(logPath))
			{
				FileInfo       fi = new FileInfo(logPath);

				StringBuilder	sb = new StringBuilder(Path.GetFileNameWithoutExtension(logPath));
				sb.Append('_');
				sb.Append(fi.CreationTime.ToString("yyyy_MM_dd_HH"));
				
				string          pattern = sb.ToString()+"*";
				string[]        files = Directory.GetFiles(Path.GetDirectoryName(logPath), pattern);
				int             patternNo = 0;
				foreach( string file in files)
				{

					string fname = Path.GetFileName(file);
					int i1 = fname.IndexOf('[');
					int i2 = fname.IndexOf(']');
					try
					{
						// A name without brackets makes Substring throw, and the catch below skips
						// that file.
						int tmpNo = int.Parse(fname.Substring(i1+1, i2-i1-1));
						if( patternNo < tmpNo )
						{
							patternNo = tmpNo;
						}
					}
					catch
					{
					}
				}

				sb = new StringBuilder(Path.Combine(Path.GetDirectoryName(logPath), sb.ToString()));
				sb.AppendFormat("[{0}]", patternNo+1);
				sb.Append(fi.Extension);
				fi.MoveTo(sb.ToString());
			}
		}

		/// <summary>
		/// Writes raw UTF-8 bytes to standard output, bypassing the console encoding, with each
		/// line ended by "\n". Splitting on "\n" and "\r" separately turns "a\r\nb" into "a", "",
		/// "b", so an empty line appears between them.
		/// </summary>
		private static void consoleWriteUT8(String str)
		{
			try
			{			
				UTF8Encoding enc = new UTF8Encoding();
				using( Stream sr = Console.OpenStandardOutput() )
				{
					foreach( string txt in str.Split(new[] {'\n', '\r'}))
					{
						byte[] bts;
						if ( m_FormatOutput && txt == ".")
							bts = enc.GetBytes("..\n");
						else
							bts = enc.GetBytes(txt + '\n');
						sr.Write(bts, 0, bts.Length);
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// These wrappers only fix the ProgressTypes tag; StartTast("Copy") prints
		/// "TaskStart:Copy".
		/// </summary>
		public static void StartTast(string name)
		{
			report(ProgressTypes.TaskStart, name, null);
		}
		
		public static void EndTast(string name)
		{
			report(ProgressTypes.TaskEnd, name, null);
		}
		
		public static void ReportError(string name, string Details = null)
		{
			report(ProgressTypes.Error, name, Details);
		}
		
		public static void ReportLogError(string name, string Details)
		{
			report(ProgressTypes.LogError, name, Details);
		}

		public static void ReportWarninig(string name, string Details = null)
		{
			report(ProgressTypes.Warning, name, Details);
		}

		public static void ReportStep(string name, string Details)
		{
			report(ProgressTypes.Step, name, Details);
		}

		public static void ReportNone(string name)
		{
			report(ProgressTypes.None, name, null);
		}
		
		
		/// <summary>
		/// The tag is the enum member name. Example: ReportStep("Copy", "3 of 5") prints
		/// "Step:Copy" and then "3 of 5", followed by "." when m_FormatOutput is set. None prints
		/// the name with no tag.
		/// </summary>
		private static void report(ProgressTypes progressType, string name, string Details)
		{
			if( progressType == ProgressTypes.None )
				consoleWriteUT8(name);
			else
				consoleWriteUT8(string.Format("{0}:{1}", progressType, name));
			if( Details != null )
				consoleWriteUT8(Details);
			if( m_FormatOutput )
				Console.WriteLine(".");
		}
	}
#endregion
	
    /// <summary>
    /// Log writer that turns log events into console progress lines through the Utils report
    /// methods.
    /// </summary>
    public class ProgressLogger : ForeignMigratorCore.Logger.AbstractLogWriter
	{
		public ProgressLogger(string name)
			:base(name)
		{
		}
		
		protected override bool enableWrite(ForeignMigratorCore.Logger.LogLevel level, DateTime date, string message, string details)
		{
            // LowLevel events never reach the console; every other level goes on to physicalWrite.
            return level != ForeignMigratorCore.Logger.LogLevel.LowLevel;
		}
		
		protected override void physicalWrite(ForeignMigratorCore.Logger.LogLevel level, DateTime date, string message, string details)
		{
			// Debug and Info both print as Step, and AdminError prints as LogError. Other levels
			// that pass enableWrite print nothing.
			switch(level)
			{
                case ForeignMigratorCore.Logger.LogLevel.AdminError:
                    Utils.ReportLogError(message, details);
                    break;
                case ForeignMigratorCore.Logger.LogLevel.Debug:
                    Utils.ReportStep(message, details);
                    break;
                case ForeignMigratorCore.Logger.LogLevel.Warning:
					Utils.ReportWarninig(message, details);
					break;
                case ForeignMigratorCore.Logger.LogLevel.Info:
                    Utils.ReportStep(message, details);
                    break;
			}
		}
	}



	/// <summary>
	/// Member names are printed as line tags by report, so renaming one changes the console output.
	/// </summary>
	public enum ProgressTypes
	{
		None = 0,
		TaskStart,
		TaskEnd,
		Step,
		Error,
		Warning,
        LogError
	}
}
