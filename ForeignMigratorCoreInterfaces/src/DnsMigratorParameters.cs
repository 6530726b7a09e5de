#region Библиотеки

using System;
using System.Collections;

#endregion

namespace ForeignMigratorCore
{
	/// <summary>
	/// Global DNS settings
	/// </summary>
	public class DnsMigratorConfigs
	{
		/// <summary>
		/// ID платформы мигратора DNS
		/// </summary>
		public const String DnsMigratorPlatformID = "{6DAC333E-0198-48ad-B3AB-D7B0E2F05F8C}";
		/// <summary>
		/// Default client account
		/// </summary>
		public const String DefaultClientAccount = "DNSOwnerClient";
	}

	/// <summary>
	/// Параметры мигратора DNS
	/// </summary>
	[Serializable]
	public class DnsMigratorParameters
	{
		private Hashtable m_selectedZones = new Hashtable();
		private Hashtable m_secondaryZones = new Hashtable();

		private const String DNS_MIGRATOR_PARS = "DnsMigratorParameters";
		/// <summary>
		/// Get DNS migration parameters
		/// </summary>
		/// <param name="dumpDesc">Dump description</param>
		/// <returns>DNS migration parameters</returns>
		public static DnsMigratorParameters GetDnsMigratorParameters(DumpDescription dumpDesc)
		{
			if (dumpDesc == null)
				throw new ArgumentNullException("dumpDesc");
		
			return GetDnsMigratorParameters(dumpDesc.m_MigrationParameters);
		}

		/// <summary>
		/// Get DNS migration parameters
		/// </summary>
		/// <param name="migrPars">Migration parameters</param>
		/// <returns>DNS migration parameters</returns>
		public static DnsMigratorParameters GetDnsMigratorParameters(MigrationParameters migrPars)
		{
			if (migrPars == null)
				throw new ArgumentNullException("migrPars");

			if (!migrPars.m_Parameters.ContainsKey(DNS_MIGRATOR_PARS))
				migrPars.m_Parameters[DNS_MIGRATOR_PARS] = new DnsMigratorParameters();

			return (DnsMigratorParameters)migrPars.m_Parameters[DNS_MIGRATOR_PARS];
		}

		private void addZonesToTable(Hashtable hashtable, String zones)
		{
			hashtable.Clear();

			if (zones != null && zones != String.Empty)
			{
				foreach (String zone in zones.Split(','))
				{
					String name = zone.Trim();
					if (name != String.Empty && !hashtable.ContainsKey(name.ToLower()))
						hashtable.Add(name.ToLower(), name);
				}
			}
		}

		/// <summary>
		/// Устанавливает необходимые для перемещения зоны
		/// </summary>
		/// <param name="zonenames">Зоны вида: зона1,зона2,...</param>
		public void SetSelectedZones(String zonenames)
		{
			addZonesToTable(m_selectedZones, zonenames);
		}

		/// <summary>
		/// Устанавливает зоны, которые нужно перемещать как вторичные
		/// </summary>
		/// <param name="zonenames">Зоны вида: зона1,зона2,...</param>
		public void SetSecondaryZones(String zonenames)
		{
			addZonesToTable(m_secondaryZones, zonenames);
		}

		/// <summary>
		/// Определяет, требуется ли перемещать данный домен
		/// </summary>
		/// <param name="DomainName">Домен</param>
		/// <returns>true если требуется перемещать, иначе false</returns>
		public bool IsDomainSelected(String DomainName)
		{
			if (DomainName == null)
				throw new ArgumentNullException("DomainName");

			DomainName = DomainName.ToLower();

			// проверяем, были ли заданы определённые зоны для перемещения
			if (m_selectedZones.Count == 0)
				return true;

			// проверяем, входит ли в список зон для преобразования
			return m_selectedZones.ContainsKey(DomainName) || m_secondaryZones.ContainsKey(DomainName);
		}

		/// <summary>
		/// Determines migration of the domain as secondary
		/// </summary>
		/// <param name="DomainName">Domain name</param>
		/// <returns>true if secondary</returns>
		public bool IsMigrateAsSecondary(String DomainName)
		{
			if (DomainName == null)
				throw new ArgumentNullException("DomainName");

			return m_secondaryZones.ContainsKey(DomainName.ToLower());
		}

		/// <summary>
		/// Gets domains selected for migration
		/// </summary>
		/// <returns>Selected domains</returns>
		public String GetSelectedDomains()
		{
			if (m_selectedZones != null && m_selectedZones.Count > 0)
			{
				String Res = String.Empty;
				foreach(object key in m_selectedZones.Keys)
				{
					if (Res != String.Empty)
						Res += ',';
					Res += (string)m_selectedZones[key];
				}
				return Res;
			}
			return null;
		}
	}
}
