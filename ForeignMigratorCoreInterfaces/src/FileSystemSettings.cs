using System;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Generic settings.
	/// </summary>
	[Serializable]
	public abstract class FileSystemSettings
	{
		// fields
		private readonly RemoteFileSystemType m_fsType;
		private readonly DumpDescription m_dumpDesc;

		// properties
		/// <summary>
		/// Remote file system type.
		/// </summary>
		public RemoteFileSystemType FileSystemType
		{
			get { return m_fsType; }
		}

		/// <summary>
		/// Dump description.
		/// </summary>
		public DumpDescription DumpDescription
		{
			get { return m_dumpDesc; }
		}

		/// <summary>
		/// Native path (different format on different platforms) to folder where file system will function.
		/// </summary>
		public string PathToDump
		{
			get { return this.DumpDescription.m_RemoteNativeDumpDirectory; }
		}

		// constructor
		/// <summary>
		/// Creates instance of <see cref="FileSystemSettings"/>.
		/// </summary>
		/// <param name="fsType">Тип файловой системы.</param>
		/// <param name="dumpDesc">Информация о дампе.</param>
		protected FileSystemSettings(RemoteFileSystemType fsType, DumpDescription dumpDesc)
		{
			m_fsType = fsType;
			m_dumpDesc = dumpDesc;
		}
	}
}
