/*
 * Maps message keys to localized text for the mail migrator. Each public constant is a lookup key
 * whose value is its own name. The static constructor creates one shared NewTranslator from the
 * configured locale directory and the module name before any static method runs. GetString and
 * Format pass their key to that shared instance. GetString falls back to the key itself when
 * lookup throws, while Format lets failures reach the caller.
 */
using System;
using ForeignMigratorCore;

namespace MailMsgMigrMng
{
	public class Translator
	{
		/// <summary>
		/// Key constants are compile-time values, so reading them does not run the static
		/// constructor; only GetString and Format need the shared translator.
		/// </summary>
		public const String ERR_MAIL_MIGRATION_HAS_ERRORS = "ERR_MAIL_MIGRATION_HAS_ERRORS";
		public const String ERR_PENDING_OPERATION = "ERR_PENDING_OPERATION";

		public const String MAIL_ACCOUNT_BACKUP_STARTED		= "MAIL_ACCOUNT_BACKUP_STARTED";
		public const String MAIL_ACCOUNT_BACKUP_FINISHED	= "MAIL_ACCOUNT_BACKUP_FINISHED";
		public const String MAIL_ACCOUNTS_DUMP_STARTED		= "MAIL_ACCOUNTS_DUMP_STARTED";
		public const String MAIL_ACCOUNTS_DUMP_FINISHED		= "MAIL_ACCOUNTS_DUMP_FINISHED";

		public const String ERR_MAIL_SERVER_CONNECTION_FAILED = "ERR_MAIL_SERVER_CONNECTION_FAILED";
		public const String CONNECT_TO_SERVER_STARTED = "CONNECT_TO_SERVER_STARTED";
		public const String CONNECT_TO_SERVER_FINISHED = "CONNECT_TO_SERVER_FINISHED";
		public const String DISCONNECT_FROM_SERVER = "DISCONNECT_FROM_SERVER";


		public const String ERR_AUTHENTICATION_FAILED = "ERR_AUTHENTICATION_FAILED";
		public const String ERR_READ_MESSAGE_FAILED = "ERR_READ_MESSAGE_FAILED";
		public const String ERR_READ_TIMEOUT = "ERR_READ_TIMEOUT";

		public const String MESSAGES_COUNT = "MESSAGES_COUNT";
		public const String READ_MESSAGE_FINISHED = "READ_MESSAGE_FINISHED";
		public const String ERR_GET_MESSAGE_COUNT = "ERR_GET_MESSAGE_COUNT";

		public const String ERR_LOAD_MESSAGES = "ERR_LOAD_MESSAGES";
		public const String ERR_LOADING_MESSAGES = "ERR_LOADING_MESSAGES";
		public const String SELECT_IMAP_FOLDER = "SELECT_IMAP_FOLDER";

		public const String ERR_ACOUNT_HAS_ERROR = "ERR_ACOUNT_HAS_ERROR";
		public const String ERR_BACKUP_HAS_ERRORS = "ERR_BACKUP_HAS_ERRORS";

		public const String ERR_TCP_READ_DATA = "ERR_TCP_READ_DATA";
		public const String ERR_TCP_WRITE_DATA = "ERR_TCP_WRITE_DATA";

		public const String RESTORE_FOR_ACCOUNTS_STARTED = "RESTORE_FOR_ACCOUNTS_STARTED";
		public const String RESTORE_ACCOUNT_FROM_RESTORE_STARTED = "RESTORE_ACCOUNT_FROM_RESTORE_STARTED";
		public const String RESTORE_ACCOUNT_STARTED = "RESTORE_ACCOUNT_STARTED";
		public const String RESTORE_ACCOUNT_NOT_FOUND = "RESTORE_ACCOUNT_NOT_FOUND";
		public const String RESTORE_ACCOUNT_FINISHED = "RESTORE_ACCOUNT_FINISHED";
		public const String RESTORE_FINISHED = "RESTORE_FINISHED";

		public const String ERR_RESTORE_ACCOUNTS_HAS_ERRORS = "ERR_RESTORE_ACCOUNTS_HAS_ERRORS";
		public const String ERR_RESTORE_HAS_ERRORS = "ERR_RESTORE_HAS_ERRORS";
		public const String ERR_RESTORE_ACCOUNT_HAS_ERRORS = "ERR_RESTORE_ACCOUNT_HAS_ERRORS";

		public const String MAIL_BACKUPACCOUNTS_STARTED = "MAIL_BACKUPACCOUNTS_STARTED";
		public const String MAIL_BACKUPACCOUNTS_FINISHED = "MAIL_BACKUPACCOUNTS_FINISHED";

		public const String MAIL_BACKUPACCOUNTS = "MAIL_BACKUPACCOUNTS";

		public const String ERR_NO_PROVIDERS_FOR_BACKUP = "ERR_NO_PROVIDERS_FOR_BACKUP";
		public const String ERR_NO_PROVIDERS_FOR_RESTORE = "ERR_NO_PROVIDERS_FOR_RESTORE";

		public const String WRN_BACKUP_FILE_DOES_NOT_EXIST = "WRN_BACKUP_FILE_DOES_NOT_EXIST";

		public const String ERR_CANNOT_CONTINUE_RESTORE = "ERR_CANNOT_CONTINUE_RESTORE";
		public const String ERR_CANNOT_CONTINUE_RESTORE_ACCOUNT = "ERR_CANNOT_CONTINUE_RESTORE_ACCOUNT";

		public const String ERR_CANNOT_CONTINUE_BACKUP = "ERR_CANNOT_CONTINUE_BACKUP";

		public const string ERR_USER_BREAK = "ERR_USER_BREAK";

		public const string ERR_NO_ACCOUNTS_INFO = "ERR_NO_ACCOUNTS_INFO";
		public const string ERR_NO_RESTORE_ENGINE = "ERR_NO_RESTORE_ENGINE";

		public const string PROCESS_MAILACCOUNT_IN_PLESK = "PROCESS_MAILACCOUNT_IN_PLESK";
		public const string PROCESS_MAILDOMAIN_IN_PLESK = "PROCESS_MAILDOMAIN_IN_PLESK";
		public const string MAIL_ALIAS_RENAMED = "MAIL_ALIAS_RENAMED";
		public const string MAIL_REDIRECT_RENAMED = "MAIL_REDIRECT_RENAMED";
		public const string UNKNOWN_PASSWORD_ACCOUNT = "UNKNOWN_PASSWORD_ACCOUNT";
		public const string CREATE_NEW_DOMAIN = "CREATE_NEW_DOMAIN";
		public const string CREATE_NEW_ACCOUNT = "CREATE_NEW_ACCOUNT";
		public const string PROCESS_MAILACCOUNT_CONTENT = "PROCESS_MAILACCOUNT_CONTENT";
		public const string CREATE_NEW_CLIENT = "CREATE_NEW_CLIENT";
		public const string ROLLBACK_DOMAIN = "ROLLBACK_DOMAIN";
		public const string CREATE_NEW_MAILLIST = "CREATE_NEW_MAILLIST";
		public const string CHANGE_PASSWORD_ACCOUNT = "CHANGE_PASSWORD_ACCOUNT";
		public const string ERR_PASSWORD_UNAVAILABLE = "ERR_PASSWORD_UNAVAILABLE";
		public const string SERVICE_STOPPED = "SERVICE_STOPPED";
		public const string SERVICE_CHANGED = "SERVICE_CHANGED";
		public const string NO_DEFAULT_MAILSERVER_IN_PLESK = "NO_DEFAULT_MAILSERVER_IN_PLESK";

		/// <summary>
		/// Module name passed together with the locale directory when the shared translator is
		/// built.
		/// </summary>
		private const string _moduleName = "MailMigrator";
		/// <summary>
		/// Set once by the static constructor and shared by all callers; GetString and Format both
		/// rely on it being assigned.
		/// </summary>
		private static NewTranslator m_translator;

		static Translator()
		{
			// The locale directory comes from MailMigratorConfig at type initialization, so later
			// changes to that setting are not seen by this already-built translator.
			m_translator = new NewTranslator( MailMigratorConfig.MailMigratorLocaleDirectory, _moduleName );
		}

		public static string GetString(string key)
		{
			// Starting with the key means a failed lookup still yields readable output; for
			// example, GetString("ERR_READ_TIMEOUT") returns "ERR_READ_TIMEOUT" if the lookup
			// throws.
			string ret = key;

			// Every exception from the lookup is swallowed here, so callers of GetString never see
			// a translation error.
			try
			{
				ret = m_translator.GetString(key);
			}
			catch
			{
			}

			return ret;
		}

		/// <summary>
		/// Unlike GetString, there is no fallback here: an exception from the shared translator,
		/// such as a missing key or bad arguments, goes straight to the caller.
		/// </summary>
		public static string Format(string key, params object[] objects)
		{
			return m_translator.Format(key, objects);
		}
	}
}
