using System;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Arguments for Https file system creation.
	/// </summary>
	[Serializable]
	public sealed class HttpsFileSystemSettings : FileSystemSettings
	{
		// fields
		private Uri m_uri;
		private string m_login;
		private string m_password;

		// properties
		/// <summary>
		/// Uri of point where file system will functions.
		/// </summary>
		public Uri Uri
		{
			get { return m_uri; }
		}

		/// <summary>
		/// Https login.
		/// </summary>
		public string Login
		{
			get { return m_login; }
		}

		/// <summary>
		/// Https password.
		/// </summary>
		public string Password
		{
			get { return m_password; }
		}

		// constructors
		/// <summary>
		/// Creates instance of <see cref="HttpsFileSystemSettings"/>
		/// </summary>
		/// <param name="dumpDesc">Information about remote file systems.</param>
		/// <param name="uri">Uri of service module which will function on remote file system.</param>
		/// <param name="login">Login.</param>
		/// <param name="password">Password.</param>
		public HttpsFileSystemSettings(DumpDescription dumpDesc, Uri uri, string login, string password)
			: base(RemoteFileSystemType.Https, dumpDesc)
		{
			m_uri = uri;
			m_login = login;
			m_password = password;
		}
	}
}
