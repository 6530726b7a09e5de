using System;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Argument to launch file system creation.
	/// </summary>
	[Serializable]
	public sealed class FileSystemCreationArgs
	{
		// fields
		private readonly RemoteFileSystemType m_fsType;
		private readonly DumpDescription m_dumpDesc;

		// properties
		/// <summary>
		/// Type of file system.
		/// </summary>
		public RemoteFileSystemType FileSystemType
		{
			get { return m_fsType; }
		}

		/// <summary>
		/// Additional information about dump.
		/// </summary>
		public DumpDescription DumpDescription
		{
			get { return m_dumpDesc; }
		}

		// constructor
		/// <summary>
		/// Creates instance of <see cref="FileSystemCreationArgs"/>.
		/// Instance could hold information about configuration of remote file system.
		/// </summary>
		/// <param name="fsType">Type of remote file system.</param>
		/// <param name="dumpDesc">Information about dump.</param>
		public FileSystemCreationArgs(RemoteFileSystemType fsType, DumpDescription dumpDesc)
		{
			m_fsType = fsType;
			m_dumpDesc = dumpDesc;
		}
	}
}
