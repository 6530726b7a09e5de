using System;
using System.Collections;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Параметры миграции
	/// </summary>
	[Serializable]
	public class MailMigratorParameters
	{
		private const String MAIL_MIGRATOR_PARS = "MailMigratorParameters";

		/// <summary>
		/// Get mail migration parameters
		/// </summary>
		/// <param name="dumpDesc">Dump description</param>
		/// <returns>Mail migration parameters</returns>
		public static MailMigratorParameters GetMailMigratorParameters(DumpDescription dumpDesc)
		{
			if (dumpDesc == null)
				throw new ArgumentNullException("dumpDesc");

			return GetMailMigratorParameters(dumpDesc.m_MigrationParameters);
		}

		/// <summary>
		/// Get mail migration parameters
		/// </summary>
		/// <param name="migrPars">Migration parameters</param>
		/// <returns>Mail migration parameters</returns>
		public static MailMigratorParameters GetMailMigratorParameters(MigrationParameters migrPars)
		{
			if (migrPars == null)
				throw new ArgumentNullException("migrPars");

			if (!migrPars.m_Parameters.ContainsKey(MAIL_MIGRATOR_PARS))
				migrPars.m_Parameters[MAIL_MIGRATOR_PARS] = new MailMigratorParameters();

			return (MailMigratorParameters)migrPars.m_Parameters[MAIL_MIGRATOR_PARS];
		}

		/// <summary>
		/// Domains to migrate
		/// </summary>
		public String SelectedDomains;
		/// <summary>
		/// Type of mail accounts migration
		/// </summary>
		public MailMigratorAccountLoadType MailMigratorAccountLoadType;
		/// <summary>
		/// Mail accounts
		/// </summary>
		public String MailAccounts;
		/// <summary>
		/// Domains informaion
		/// </summary>
		public String DomainInfo;
		/// <summary>
		/// Mail backup is done
		/// </summary>
		public Boolean MailBackupDone;

		/// <summary>
		/// Excluded domains
		/// </summary>
		[NonSerialized]
		private ArrayList m_ExcludedDomains;
		/// <summary>
		/// Renamed users (old name => new name)
		/// </summary>
		[NonSerialized]
		private Hashtable m_RenamedUsers;
		
		/// <summary>
		/// Added domain to exluded
		/// </summary>
		/// <param name="DomainName"></param>
		public void ExludeDomain(String DomainName)
		{
			if (DomainName != null && DomainName != String.Empty && !IsDomainExcluded(DomainName))
			{
				if (m_ExcludedDomains == null)
					m_ExcludedDomains = new ArrayList();
				m_ExcludedDomains.Add(DomainName.ToLower().Trim());
			}
		}

		/// <summary>
		/// Clears space
		/// </summary>
		public void ClearExcludeDomains()
		{
			m_ExcludedDomains = null;
		}

		/// <summary>
		/// Check domain for exlude
		/// </summary>
		/// <param name="DomainName"></param>
		/// <returns></returns>
		public bool IsDomainExcluded(String DomainName)
		{
			DomainName = DomainName.ToLower().Trim();
			return m_ExcludedDomains != null && m_ExcludedDomains.IndexOf(DomainName) >= 0;
		}

		/// <summary>
		/// Renamed users
		/// </summary>
		/// <param name="oldUserName"></param>
		/// <param name="newUserName"></param>
		public void AddRenamedUser(String oldUserName, String newUserName)
		{
			if (m_RenamedUsers == null)
				m_RenamedUsers = new Hashtable();

			if (!CheckRenamedUser(ref oldUserName))
				m_RenamedUsers.Add(oldUserName, newUserName);
		}

		/// <summary>
		/// Renamec users
		/// </summary>
		/// <param name="UserName"></param>
		/// <returns></returns>
		public bool CheckRenamedUser(ref String UserName)
		{
			if (m_RenamedUsers != null && m_RenamedUsers.ContainsKey(UserName))
			{
				UserName = (string)m_RenamedUsers[UserName];
				return true;
			}

			return false;
		}

		/// <summary>
		/// Check possibility to process domain
		/// </summary>
		/// <param name="DomainName">Domain name for check</param>
		public bool CanProcessDomain(String DomainName)
		{
			if (DomainName == null)
				throw new ArgumentNullException("DomainName");

			//casing
			DomainName = DomainName.ToLower();

			// if it is excluded nothing to do
			if (IsDomainExcluded(DomainName))
				return false;

			if (SelectedDomains == null || SelectedDomains == String.Empty)
				// всё разрешено
				return true;

			// domain filter is being used
			String[] List = SelectedDomains.ToLower().Split(',');
			// checking
			foreach (String doamin in List)
			{
				if (doamin == DomainName)
					// ok
					return true;
			}

			// no rights
			return false;
		}

		/// <summary>
		/// Get domains to migrate
		/// </summary>
		/// <returns>List of domains</returns>
		public String[] GetSelectedDomains()
		{
			if (SelectedDomains == null)
				return new String[]{};

			return SelectedDomains.Split(',');
		}
	}
}
