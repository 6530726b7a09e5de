using System;
using System.Net;
using System.Threading;
using System.Net.Sockets;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Параметры подключения.
	/// </summary>
	[Serializable]
	public class ConnectionParameters
	{
        /// <summary>
        /// Тип системы.
        /// </summary>
        public enum SystemType
        {
            /// <summary>
            /// Неопределенный тип.
            /// </summary>
            Undefined = 0,
            /// <summary>
            /// Windows.
            /// </summary>
            Windows = 1,
            /// <summary>
            /// Unix.
            /// </summary>
            Unix = 2,
            /// <summary>
            /// Inplace OS.
            /// </summary>
            Inplace = 3
        }

		/// <summary>
		/// Тип системы.
		/// </summary>
		public SystemType m_SystemType;

		/// <summary>
		/// URI Точки подключения.
		/// </summary>
		public string m_URI;

		/// <summary>
		/// Хост.
		/// </summary>
		public string m_HostName;

		/// <summary>
		/// Порт.
		/// </summary>
		public int m_Port;

		/// <summary>
		/// Ключ сессии.
		/// </summary>
		public Guid m_sessionKey;

		/// <summary>
		/// Администратор.
		/// </summary>
		public string m_AdminLogin;

		/// <summary>
		/// Пароль администратора.
		/// </summary>
		public string m_AdminPassword;

		/// <summary>
		/// Транспортный протокол.
		/// </summary>
		public enum TransportType:byte
		{
			SecureNetRemoting,
			NetRemoting,
			Samba,
			Https
		}
		private ConnectionParameters.TransportType m_transportType;

		private object m_IsLocal;
		[NonSerialized]
		private ManualResetEvent m_ResultEvent;
		[NonSerialized]
		private IPHostEntry m_hostEntry;

		/// <summary>
		/// Построение класса
		/// </summary>
		public ConnectionParameters()
		{
		}

		/// <summary>
		/// Построение класса
		/// </summary>
		/// <param name="uri">uri</param>
		/// <param name="sysType">тип системы</param>
		/// <param name="adminLogin">Логин</param>
		/// <param name="adminPass">Пароль</param>
		public ConnectionParameters(Uri uri, SystemType sysType, string adminLogin, string adminPass)
		{
			m_HostName = uri.Host;
			m_Port = uri.Port;
			m_SystemType = sysType;
			m_AdminLogin = adminLogin;
			m_AdminPassword = adminPass;

			m_URI = uri.ToString();
			checkForLocal(false);
		}

		/// <summary>
		/// Построение класса
		/// </summary>
		/// <param name="host">Хост</param>
		/// <param name="port">Порт</param>
		/// <param name="sysType">Тип системы</param>
		/// <param name="adminLogin">Логин</param>
		/// <param name="adminPass">Пароль</param>
		public ConnectionParameters(string host, int port, SystemType sysType, string adminLogin, string adminPass)
		{
			m_HostName = host;
			m_Port = port;
			m_SystemType = sysType;
			m_AdminLogin = adminLogin;
			m_AdminPassword = adminPass;

			UriBuilder uri = new UriBuilder(Uri.UriSchemeHttp, host, port);
			m_URI = uri.ToString();
			checkForLocal(false);
		}

		#region Properties
		/// <summary>
		/// Определяет транспорт
		/// </summary>
		public TransportType Transport
		{
			get { return m_transportType; }
			set { m_transportType = value; }
		}

		/// <summary>
		/// Находится ли хост на локальной машине
		/// </summary>
		public bool IsLocal
		{
			get 
			{
				// если не подготовлено, то подготовим
				if (m_IsLocal == null)
					checkForLocal(true);

				if (m_IsLocal == null)
					return false;

				return (bool)m_IsLocal;
			}
		}

		/// <summary>
		/// Inplace system?
		/// </summary>
		public bool IsInplace
		{
			get
			{
				return m_SystemType == SystemType.Inplace;
			}
		}
		#endregion

		private void WaitForLocalResult()
		{
			// ждём результат проверки
			if (m_ResultEvent != null)
			{
				m_ResultEvent.WaitOne(30000, false);
				CloseEvent();
			}
		}

		private void CloseEvent()
		{
			if (m_ResultEvent != null)
			{
				lock (this)
				{
					m_ResultEvent.Close();
					m_ResultEvent = null;
				}
			}
		}

		private void checkForLocal(bool WaitResult)
		{
			try
			{
				// если чтото проверяем, то выходим или ждём
				if (m_ResultEvent != null)
				{
					if (WaitResult)
						WaitForLocalResult();
					else
						return;
				}

				// хост берётся из URI подключения
				if (!String.IsNullOrEmpty(m_URI))
				{
					UriBuilder MigratorURI = new UriBuilder(m_URI);
					// если есть адрес подключения
					if (!String.IsNullOrEmpty(MigratorURI.Host))
					{
						// будем чекать локальность
						m_ResultEvent = new ManualResetEvent(false);

						Dns.BeginGetHostEntry(MigratorURI.Host, dnsResolveCallback, null);

						// ждём результат проверки
						if (WaitResult)
							WaitForLocalResult();

						return;
					}
				}
			}
			catch (Exception)
			{
				// что то пошло не так
				CloseEvent();
			}

			// в любом случае удаленный
			m_IsLocal = false;
		}

		private void dnsResolveCallback(IAsyncResult ar)
		{
			try
			{
				m_IsLocal = false;
				m_hostEntry = Dns.EndGetHostEntry(ar);

				m_IsLocal = IsLocalAddress(m_hostEntry);
			}
			catch (Exception)
			{
			}
			finally
			{
				// оповещаем о результате
				lock (this)
				{
					if (m_ResultEvent != null)
						m_ResultEvent.Set();
				}
			}
		}

		/// <summary>
		/// Определяет, является ли локальным заданный адрес
		/// </summary>
		/// <param name="address"></param>
		/// <returns></returns>
		public static bool IsLocalAddress(String address)
		{
            if (String.IsNullOrEmpty(address))
                throw new ArgumentException("Specified address is null or empty string");
                
			try
			{
				return IsLocalAddress(Dns.GetHostEntry(address));
			}
			catch (Exception)
			{
			}

			return false;
		}

		/// <summary>
		/// Определяет, является ли локальным заданный адрес
		/// </summary>
		/// <param name="entry"></param>
		/// <returns></returns>
		public static bool IsLocalAddress(IPHostEntry entry)
		{
			// если перенос в локальную систему
			if (entry == null || entry.AddressList == null)
				return false;

			if (entry.AddressList.Length == 1 &&
				(entry.AddressList[0].Equals(IPAddress.Loopback) ||
				entry.AddressList[0].Equals(IPAddress.IPv6Loopback)))
				// хост указывает на локальную машину
				return true;

			IPHostEntry localEntry = Dns.GetHostEntry(Environment.MachineName);

			if (localEntry != null && localEntry.AddressList != null)
			{
				// проходим по списку адресов хоста
				foreach (IPAddress targetIP in entry.AddressList)
					// проходим по списку адресов локальной машины
					foreach (IPAddress localIP in localEntry.AddressList)
						// адреса совпадают
						if (targetIP.Equals(localIP))
							return true;
			}

			return false;
		}

		/// <summary>
		/// Переключается на IPv4
		/// </summary>
		public bool SwitchToIpV4()
		{
			// IP адрес
			IPAddress ipAdd;

			// Адрес уже IP
			if (IPAddress.TryParse(m_HostName, out ipAdd))
				return false;

			// Отследим случай deferred resolution
			if (m_hostEntry == null) 
				checkForLocal(true);

			if (m_hostEntry == null)
				return false;
			
			// Переключаемся на IpV4
			IPAddress IpV4 = null;
			bool IpV6 = false;

			foreach (IPAddress ip in m_hostEntry.AddressList)
			{
				IpV6 |= ip.AddressFamily == AddressFamily.InterNetworkV6;

				if (IpV4 == null && ip.AddressFamily == AddressFamily.InterNetwork)
					IpV4 = ip;

				// найдены оба типа адресов
				if (IpV6 && IpV4 != null)
					break;
			}

			if (IpV6 && IpV4 != null)
			{
				m_HostName = IpV4.ToString();

				UriBuilder tempUri = new UriBuilder(m_URI);
				tempUri.Host = m_HostName;

				m_URI = tempUri.ToString();

				return true;
			}

			return false;
		}

		/// <summary>
		/// Возвращает окончательный URI Remoting объекта
		/// </summary>
		/// <param name="remoteType"></param>
		/// <returns></returns>
		public string GetRemotingObjectUri(Type remoteType)
		{
			UriBuilder tempUri = new UriBuilder(m_URI);
			tempUri.Path = String.Format("{0}/{1}.rem", tempUri.Path.TrimEnd('/'), remoteType.Name.ToLower());

			return tempUri.ToString();
		}

	}
}
