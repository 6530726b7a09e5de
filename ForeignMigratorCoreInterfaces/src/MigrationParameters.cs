#region Библиотеки
using System;
using System.Collections;
#endregion

namespace ForeignMigratorCore
{
	/// <summary>
	/// Структура для хранения параметров миграции
	/// </summary>
	[Serializable]
	public class MigrationParameters
	{
		#region Константы
		public const string c_xsltPrefix = "XSLT_";

		const string c_platformConfigKey			= "7adb323e-fc36-4e6c-97e1-31872c7f28ba";
		const string c_sessionKeyKey				= "f9815fe4-3045-4f9f-bae8-4e993a1cf980";
		const string c_allPlatformsConfigKey		= "{D292A2AA-4F34-4dbc-8594-57282814C217}";
		const string c_xsltSettingsKey				= "{A7CE0B82-53AF-40a7-BDE3-D07EE7378142}";
		const string c_backupIdKey					= "{BEAFCD2B-C5BB-407b-8B6E-BDC9A288C163}";
		const string c_sessionPathOnDestinationKey  = "{6863BF8F-DF97-4815-A99B-728D1C55281A}";
		#endregion

		#region Параметры

		public bool IsSessionKeyExists
		{
			get { return isParameterExists(c_sessionKeyKey); }
		}

		/// <summary>
		/// Session key.
		/// </summary>
		public Guid SessionKey
		{
			get 
			{
				if (m_Parameters.ContainsKey(c_sessionKeyKey))
					return (Guid)m_Parameters[c_sessionKeyKey];

				return Guid.Empty;
			}
			set { setParameterDirectly(c_sessionKeyKey, value); }
		}

		/// <summary>
		/// Backup id.
		/// </summary>
		public String BackupId
		{
			get 
			{
				if(!m_Parameters.ContainsKey(c_backupIdKey))
					return null;
				return (String)m_Parameters[c_backupIdKey]; 
			}
			set { setParameterDirectly(c_backupIdKey, value); }
		}

		public bool IsSelectedPlatformConfigExists
		{
			get { return isParameterExists(c_platformConfigKey); }
		}

		/// <summary>
		/// Identifier of platform selected for migration
		/// </summary>
		public String SelectedPlatformConfig
		{
			get
			{
				if (m_Parameters.ContainsKey(c_platformConfigKey))
					return (String)m_Parameters[c_platformConfigKey];

				return null;
			}
			set { setParameterDirectly(c_platformConfigKey, value); }
		}

		/// <summary>
		/// Relative path to session using for migration on destination
		/// </summary>
		public String SessionPathOnDestination
		{
			get
			{
				if (m_Parameters.ContainsKey(c_sessionPathOnDestinationKey))
					return (String)m_Parameters[c_sessionPathOnDestinationKey];

				return null;
			}
			set { setParameterDirectly(c_sessionPathOnDestinationKey, value); }
		}

		public bool IsAllPlatformsConfigExists
		{
			get { return isParameterExists(c_allPlatformsConfigKey); }
		}

		/// <summary>
		/// Configs for all platforms (Dictionary string => IPlugInPlatformConfig)
		/// </summary>
		public Hashtable AllPlatformsConfig
		{
			get { 
				if(m_Parameters.ContainsKey(c_allPlatformsConfigKey))
					return (Hashtable)m_Parameters[c_allPlatformsConfigKey];

				return null;
			}
			set { setParameterDirectly(c_allPlatformsConfigKey, value); }
		}

		public bool IsXSLTSettingsExists
		{
			get { return isParameterExists(c_xsltSettingsKey); }
		}

		/// <summary>
		/// XSLT параметры
		/// </summary>
		public Hashtable XSLTSettings
		{
			get {
				if (!m_Parameters.ContainsKey(c_xsltSettingsKey))
					m_Parameters.Add(c_xsltSettingsKey, new Hashtable());

				return (Hashtable)m_Parameters[c_xsltSettingsKey];
			}
		}

		/// <summary>
		/// Устанавливает значение параметра
		/// </summary>
		/// <param name="parameterName">имя</param>
		/// <param name="value">значение</param>
		public void SetParameter(String parameterName, Object value)
		{
			if (parameterName == null || parameterName == String.Empty)
				throw new ArgumentException("parameterName");

			if (parameterName.StartsWith(c_xsltPrefix))
			{
				// Вырезаем префикс
				String str = parameterName.Substring(c_xsltPrefix.Length);
				
				// Если нет параметра, то добавляем
				if (!XSLTSettings.ContainsKey(str))
					XSLTSettings.Add(str, value.ToString());
				else
					XSLTSettings[str] = value.ToString();
			}
			else
				setParameterDirectly(parameterName, value);
		}
		#endregion

		#region Вспомогательные методы

		/// <summary>
		/// Ставит параметр.
		/// </summary>
		/// <param name="parameterName">Ключ значения.</param>
		/// <param name="value">значение.</param>
		/// <exception cref="ArgumentException">если имя параметра пустое.</exception>
		private void setParameterDirectly(String parameterName, Object value)
		{
			if (parameterName == null || parameterName == String.Empty)
				throw new ArgumentException("parameterName");

			if (!m_Parameters.ContainsKey(parameterName))
				m_Parameters.Add(parameterName, value);
			else
				m_Parameters[parameterName] = value;
		}

		/// <summary>
		/// Returns true if parameter exists in migration parameters.
		/// </summary>
		/// <param name="key">Key of parameter.</param>
		/// <exception cref="ArgumentException">Key is null or empty.</exception>
		/// <returns>True iff parameter is not null.</returns>
		private bool isParameterExists(string key)
		{
			if (key == null || key == String.Empty)
				throw new ArgumentException("key");

			return m_Parameters.ContainsKey(key) && m_Parameters[key] != null;
		}

		#endregion

		public Hashtable m_Parameters = new Hashtable();
	}
}
