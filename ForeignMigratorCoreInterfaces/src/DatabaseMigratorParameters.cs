#region Библиотеки

using System;
using System.Collections;

#endregion

namespace ForeignMigratorCore
{
	/// <summary>
	/// Параметры мигратора баз данных
	/// </summary>
	[Serializable]
	public class DatabaseMigratorParameters
	{
		private const String DB_MIGRATOR_PARS = "DatabaseMigratorParameters";

		/// <summary>
		/// достает из строки адресс
		/// </summary>
		/// <param name="Address"></param>
		/// <returns></returns>
		public static String ExtractAddress(String Address)
		{
			if (Address != null)
			{
				int Start = Address.LastIndexOf(':');
				if (Start >= 0)
					Address = Address.Substring(0, Start);
			}
			return Address;
		}

		/// <summary>
		/// достает из строки порт
		/// </summary>
		/// <param name="Address"></param>
		/// <returns></returns>
		public static String ExtractPort(String Address)
		{
			if (Address != null)
			{
				int Start = Address.LastIndexOf(':');
				if (Start >= 0)
				{
					Address = Address.Substring(Start+1).Trim();
					if (Address == "0" || Address == String.Empty)
						Address = null;
				}
				else
					Address = null;
			}
			return Address;

		}

		/// <summary>
		/// Set client database parameters
		/// </summary>
		/// <param name="dumpDesc"></param>
		public void PrepareForBackup(DumpDescription dumpDesc)
		{
			// set backup client credentials
			SysAdminLogin = BackupSysAdminLogin;
			SysAdminPassword = BackupSysAdminPassword;
			Address = BackupDbAddress;
			Login = BackupDbLogin;
			Password = BackupDbPassword;

			// by default we use source credentials
			if (SysAdminLogin == null)
			{
				SysAdminLogin = dumpDesc.m_ConnectionParameters.m_AdminLogin;
				SysAdminPassword = dumpDesc.m_ConnectionParameters.m_AdminPassword;
			}
		}

		/// <summary>
		/// Set client database parameters
		/// </summary>
		/// <param name="dumpDesc"></param>
		public void PrepareForRestore(DumpDescription dumpDesc)
		{
			// set restore client credentials
			SysAdminLogin = RestoreSysAdminLogin;
			SysAdminPassword = RestoreSysAdminPassword;
			Address = RestoreDbAddress;
			Login = RestoreDbLogin;
			Password = RestoreDbPassword;

			// by default we use source credentials
			if (SysAdminLogin == null)
			{
				SysAdminLogin = dumpDesc.m_ConnectionParameters.m_AdminLogin;
				SysAdminPassword = dumpDesc.m_ConnectionParameters.m_AdminPassword;
			}
		}

		/// <summary>
		/// Get database migration parameters
		/// </summary>
		/// <param name="dumpDesc">Dump description</param>
		/// <returns>Database migration parameters</returns>
		public static DatabaseMigratorParameters GetDatabaseMigratorParameters(DumpDescription dumpDesc)
		{
			if (dumpDesc == null)
				throw new ArgumentNullException("dumpDesc");

			return GetDatabaseMigratorParameters(dumpDesc.m_MigrationParameters);
		}

		/// <summary>
		/// Get database migration parameters
		/// </summary>
		/// <param name="migrPars">Migration parameters</param>
		/// <returns>Database migration parameters</returns>
		public static DatabaseMigratorParameters GetDatabaseMigratorParameters(MigrationParameters migrPars)
		{
			if (migrPars == null)
				throw new ArgumentNullException("migrPars");

			if (!migrPars.m_Parameters.ContainsKey(DB_MIGRATOR_PARS))
				migrPars.m_Parameters[DB_MIGRATOR_PARS] = new DatabaseMigratorParameters();

			return (DatabaseMigratorParameters)migrPars.m_Parameters[DB_MIGRATOR_PARS];
		}

		/// <summary>
		/// Set database map (name => domain)
		/// </summary>
		/// <param name="map">Converted database map</param>
		public void SetDbMap(Hashtable map)
		{
			if (map == null)
				throw new ArgumentNullException("map");

			m_dbMap = (Hashtable)map.Clone();
		}

		/// <summary>
		/// Get selected databases to process
		/// </summary>
		/// <returns>Databases list</returns>
		public String[] GetDatabases()
		{
			ArrayList Res = new ArrayList();
			// checking to see if it is initialized
			if (m_dbMap != null)
			{
				// has databases to backup been choosen
				if (m_dbMap.Contains("*"))
				{
					if (Databases != null)
						Res.AddRange(Databases.Split(';'));
				}
				else
				{
					Res.AddRange(m_dbMap.Keys);
					if (Databases != null)
					{
						String[] ToRemove = Databases.Split(';');
						foreach (String Remove in ToRemove)
						{
							int Index = Res.IndexOf(Remove.ToLower());
							if (Index >= 0)
								Res[Index] = Remove;
						}
					}
				}
			}

			return (String[])Res.ToArray(typeof(String));
		}

		/// <summary>
		/// Get domain for database
		/// </summary>
		/// <param name="Database">Name of database</param>
		/// <returns>Domain name</returns>
		public String GetDatabaseDomain(String Database)
		{
			if (Database == null)
				throw new ArgumentNullException("Database");
			if (Database == String.Empty)
				throw new ArgumentException("Database");

			// converting database name
			Database = Database.ToLower();

			if (m_dbMap != null)
			{
				// if database exists
				if (m_dbMap.ContainsKey(Database))
					return (string)m_dbMap[Database];

				// returning default domain if need it
				if (m_dbMap.ContainsKey("*"))
					return (string)m_dbMap["*"];
			}

			return null;
		}

		/// <summary>
		/// Check possibility to restore to domain
		/// </summary>
		/// <param name="DomainName">Domain name for check</param>
		public bool CanRestoreToDomain(String DomainName)
		{
			if (DomainName == null)
				throw new ArgumentNullException("DomainName");

			if (SelectedDomainList == null)
				// all selected
				return true;

			// checking
			foreach (String SelName in SelectedDomainList)
			{
				if (String.Compare(SelName, DomainName, true) == 0)
					// ok
					return true;
			}

			// no rights
			return false;
		}

		#region Параметры
		/// <summary>
		/// Тип базы данных
		/// </summary>
		public String	DbType;
		/// <summary>
		/// Выбранные для архивации базы данных
		/// </summary>
		public String	Databases;
		/// <summary>
		/// Версия для восстановления базы данных
		/// </summary>
		public String	RestoreDbVersion;
		/// <summary>
		/// Версия базы данных
		/// </summary>
		public String	BackupDbVersion;
		/// <summary>
		/// DB(s) for restore
		/// </summary>
		[NonSerialized]
		public String SelectedDatabasesForRestore;
		/// <summary>
		/// List for domain names to restore
		/// </summary>
		[NonSerialized]
		public ArrayList SelectedDomainList;

		// Address & credentials used while migration
		/// <summary>
		/// Адрес базы данных
		/// </summary>
		public String Address;
		/// <summary>
		/// Логин
		/// </summary>
		public String Login;
		/// <summary>
		/// Пароль
		/// </summary>
		public String Password;
		/// <summary>
		/// Имя системного администратора
		/// </summary>
		public String SysAdminLogin;
		/// <summary>
		/// Пароль системного администратора
		/// </summary>
		public String SysAdminPassword;

		// Address & credentials used while backup
		/// <summary>
		/// Имя работающего системного администратора
		/// </summary>
		public String BackupSysAdminLogin;
		/// <summary>
		/// Пароль работающего системного администратора
		/// </summary>
		public String BackupSysAdminPassword;
		/// <summary>
		/// Работающий адрс базы данных
		/// </summary>
		public String BackupDbAddress;
		/// <summary>
		/// Имя пользователя работающей базы данных
		/// </summary>
		public String BackupDbLogin;
		/// <summary>
		/// Пароль пользователя работающей базы данных
		/// </summary>
		public String BackupDbPassword;

		// Address & credentials used while restore
		/// <summary>
		/// Имя системного администратора
		/// </summary>
		public String RestoreSysAdminLogin;
		/// <summary>
		/// Пароль системного администратора
		/// </summary>
		public String RestoreSysAdminPassword;
		/// <summary>
		/// Адрес базы данных
		/// </summary>
		public String RestoreDbAddress;
		/// <summary>
		/// Имя пользователя работающей базы данных
		/// </summary>
		public String RestoreDbLogin;
		/// <summary>
		/// Пароль пользователя работающей базы данных
		/// </summary>
		public String RestoreDbPassword;

		/// <summary>
		/// result of database server connection check
		/// </summary>
		public bool CheckDatabaseConnection;

		/// <summary>
		/// Карта соответмтвия баз данных и доменов
		/// </summary>
		private Hashtable m_dbMap;
		#endregion
	}
}
