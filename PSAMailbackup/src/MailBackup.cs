/*
 * Runs a command-line mail content backup. It parses the arguments, sets up logging and
 * configuration, then checks that the dump directory is empty or creates it. It reads account XML
 * from a file or the console and converts it. When all accounts are requested, it replaces that
 * data with an account list fetched from Plesk. It then hands the data to MailMigratorMng together
 * with a DumpDescription that points at the dump directory. Per-account callbacks report task
 * progress and flush the errors and warnings registered during each account; Main returns 0 on
 * success and -1 on help or any exception.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using ForeignMigratorCore;
using MailMsgMigrMng;
using PsaMailBackupRestoreCommon;

namespace PSAMailbackup
{
	class MailBackup
	{
		[STAThread]
		static int Main(string[] args)
		{
			// The work directory and assembly loader are set up before the try block, so argument
			// parsing and logger setup can already rely on them.
			ForeignMigratorCore.MigratorConfig.WorkDirectory = AppDomain.CurrentDomain.BaseDirectory;
			AssemblyLoader.Init();

			try
			{
				CmdArgsParser argumentsParser = new CmdArgsParser(args);
				
				// The log directory and output format are set before InitLoggers runs, so the
				// loggers pick them up.
				if (argumentsParser.Contains("--logpath")) 
				{
					Utils.LogDirectory = argumentsParser["--logpath"];
				}
				Utils.m_FormatOutput = (argumentsParser.Contains("--formatoutput"));

				Utils.InitLoggers();
				Utils.LoadConfig();

				// The help check comes after logger setup; with no arguments, usage is printed and
				// -1 is returned, the same code used for failures.
				if (args.Length == 0 || argumentsParser[0] == "-h" || argumentsParser[0] == "--help")
				{
					usage();
					return -1;
				}

				if (!argumentsParser.Contains("--dump"))
				{
					throw new MigratorException("Dump directory is not given!");
				}

				string dumpDirectory = argumentsParser["--dump"];
				dumpDirectory = Path.GetFullPath(dumpDirectory);
				ForeignMigratorCore.Logger.Logger.Debug("User dump path", dumpDirectory);
				// An existing directory that holds any file or subdirectory is rejected, so one
				// dump never mixes with earlier content; a missing directory is created.
				if (Directory.Exists(dumpDirectory)) 
				{
					if (Directory.GetFiles(dumpDirectory).Length > 0 || Directory.GetDirectories(dumpDirectory).Length > 0)
					{
						throw new MigratorException(String.Format("Dump directory '{0}' must be empty!", dumpDirectory));
					}
				}
				else 
				{
					Directory.CreateDirectory(dumpDirectory);
				}

				// When a parent process id is given, this process kills itself once that parent
				// exits; a non-numeric value makes int.Parse throw into the outer catch.
				if (argumentsParser.Contains("--pid"))
				{
					int id = int.Parse(argumentsParser["--pid"]);
					Process parentProcess = Process.GetProcessById(id);
					parentProcess.EnableRaisingEvents = true;
					if (parentProcess != null)
						parentProcess.Exited += new EventHandler(parentProcess_Exited);
				}

				string dataFromFile = null;
				if (argumentsParser.Contains("--account-file"))
				{
					using (StreamReader reader = new StreamReader(argumentsParser["--account-file"]))
					{
						dataFromFile = reader.ReadToEnd();
					}
				}

				// Without --account-file, the account XML is read interactively from the console.
				if (dataFromFile == null)
				{
					Utils.ReportWarninig("Accounts are not given. Please enter valid accounts information manually:");
					dataFromFile = Utils.ReadXmlFromConsole();
				}
				ForeignMigratorCore.Logger.Logger.Debug("Input account information", dataFromFile);
				
				bool isAllAccounts, isAllDomains;
				ArrayList domains;
				
				// ConvertAccountInfo returns rewritten account data and reports through out
				// parameters whether all accounts or all domains were requested, plus the domain
				// list.
				dataFromFile = Utils.ConvertAccountInfo(dataFromFile, out isAllAccounts, out isAllDomains, out domains);
				
				if (isAllAccounts)
					dataFromFile = Utils.GetAccountInfoFromPlesk(domains);
				
				ForeignMigratorCore.Logger.Logger.Debug("Account information for backup mail content", dataFromFile);

				DumpDescription dd = new DumpDescription("{10FB3A3D-BBCC-4270-9B67-28024D279180}", new MigrationParameters());
				dd.m_RemoteNativeDumpDirectory = dumpDirectory;

				MailMigratorParameters.GetMailMigratorParameters(dd);

				MailMigratorMng mailMigrator = new MailMigratorMng();

				MailDumper.m_HidePasswordsInDump = true;
				mailMigrator.SetMailAccounts(dataFromFile);
				CFileDumper.UserAccountNameAsDumpFolder = true;

				mailMigrator.m_OnBackupMailAccountContentStart = new OnBackupMailAccountContentStart(backupMailAccountContentStart);
				mailMigrator.m_OnBackupMailAccountContentEnd = new OnBackupMailAccountContentEnd(backupMailAccountContentEnd);


				ForeignMigratorCore.Logger.Logger.Debug("Backup started");
				string pProvider = "IMAP4";
				// The outer catch still receives any backup exception, while the finally block
				// logs "Backup finished" either way.
				try
				{
					// A configured default provider equal to "IMAP4" ignoring case is kept as is,
					// otherwise Plesk is asked; for example "imap4" stays "imap4", while "POP3"
					// triggers the Plesk lookup.
					pProvider = (string.Compare(MailMigratorConfig.DefaultBackupProvider, pProvider, true) == 0) ? MailMigratorConfig.DefaultBackupProvider : Utils.GetMailProviderInfoFromPlesk();

					Utils.SetMailProviderInfoFromPlesk(pProvider);

					mailMigrator.BackupMessages(dd, pProvider);
				}
				finally { ForeignMigratorCore.Logger.Logger.Debug("Backup finished"); }

				return 0;
			}
			catch (Exception exc)
			{
				// Any failure is passed to the shared exception handler, reported as error text
				// and turned into exit code -1.
				ForeignMigratorCore.Msc.HandleException(exc, false, true);
				Utils.ReportError(exc.Message);
				Utils.ReportError("Exit with error");
				return -1;
			}
		}

		private static void parentProcess_Exited(object sender, EventArgs e)
		{
			// Ends this process, not the parent whose exit raised the event.
			Process.GetCurrentProcess().Kill();
		}

		public static void usage()
		{
			ConsoleWriteUT8("Plesk mail content backup utility.\n");
			ConsoleWriteUT8("Usage:\n");
			ConsoleWriteUT8("\t --dump=<path_to_dump>\t\t- Path to store messages dump (empty directory)\n");
			ConsoleWriteUT8("\t[--logpath=<path_to_log>]\t- Path to store log files\n");
			ConsoleWriteUT8("\t[--account-file=<path_to_file>]\t- Path to account file\n");
			ConsoleWriteUT8(String.Empty);
		}

		/// <summary>
		/// Relays a logged error to the utility's error output and sets Canceled on the event.
		/// </summary>
		static void errorEventHandler(object sender, ForeignMigratorCore.Logger.ErrorEventArgs args)
		{
			Utils.ReportError(args.Error.Message, args.Error.ToString());
			args.Canceled = true;
		}

		static void warningEventHandler(object sender, ForeignMigratorCore.Logger.ErrorEventArgs args)
		{
			Utils.ReportWarninig(args.Error.Message, args.Error.ToString());
			args.Canceled = true;
		}

		private static void backupMailAccountContentStart(MailMigratorMng Sender, CMailAccount account)
		{
			Utils.StartTast("Backup of " + account.DisplayName);
		}

		private static void backupMailAccountContentEnd(MailMigratorMng Sender, CMailAccount account)
		{
			// Handlers are attached only while this account's registered errors and warnings are
			// processed and the session is closed, then detached in finally; removal works because
			// delegates with the same target and method compare equal.
			ForeignMigratorCore.Logger.Logger.OnError += new ForeignMigratorCore.Logger.ErrorEventHandler(errorEventHandler);
			ForeignMigratorCore.Logger.Logger.OnWarning += new ForeignMigratorCore.Logger.ErrorEventHandler(warningEventHandler);

			try
			{
				ForeignMigratorCore.Logger.Logger.ProcessRegisteredErrors();
				ForeignMigratorCore.Logger.Logger.ProcessRegisteredWarnings();
				ForeignMigratorCore.Logger.Logger.CloseSession(false);
			}
			catch (Exception exception)
			{
				ForeignMigratorCore.Logger.Logger.Error(exception.Message, exception.ToString());
			}
			finally
			{
				ForeignMigratorCore.Logger.Logger.OnError -= new ForeignMigratorCore.Logger.ErrorEventHandler(errorEventHandler);
				ForeignMigratorCore.Logger.Logger.OnWarning -= new ForeignMigratorCore.Logger.ErrorEventHandler(warningEventHandler);
			}
			Utils.EndTast("Backup of " + account.DisplayName);
		}

		/// <summary>
		/// Despite its name, only forwards the text to Utils.ReportNone.
		/// </summary>
		public static void ConsoleWriteUT8(string str)
		{
			Utils.ReportNone(str);
		}
	}
}
