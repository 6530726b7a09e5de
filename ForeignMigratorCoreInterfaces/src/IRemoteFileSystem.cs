using System;

namespace ForeignMigratorCore
{
	public enum RemoteFileSystemType : byte
	{
		/// <summary>
		/// Dump will be downloaded from Scout with Https
		/// </summary>
		Https = 0,
		/// <summary>
		/// Dump will be transfered via accessing FileSystem directly
		/// for example samba,ftp or any other transport
		/// </summary>
		DirectAccess
	}

    /// <summary>
    /// This interface encapsulate all protocol specific information needed for Remote file system access.
    /// </summary>
	public interface IRemoteFileSystem : IDisposable
	{
        /// <summary>
        /// Simple file downloading.
        /// </summary>
        /// <param name="remotePath">Remote file path.</param>
        /// <param name="localPath">Local file path.</param>
        /// <param name="overwrite">Overwrite local file if it exists.</param>
        void DownloadFile(string remotePath, string localPath, bool overwrite);

        /// <summary>
        /// Simple directory downloading.
        /// </summary>
        /// <param name="remotePath">Remote directory path.</param>
        /// <param name="localPath">Local directory path.</param>
        /// <param name="overwrite">Overwrite file if they exist.</param>
		void DownloadDirectory(string remotePath,string localPath,bool overwrite);

		void DeleteDirectory(string remotePath, bool recursive);
	}

    /// <summary>
    /// Extended remote file system interface that has ability to send some  
    /// status from remote side to local.
    /// </summary>
	public interface IRemoteFileSystemProducingStatus : IRemoteFileSystem
	{
        /// <summary>
        /// Get status producer that works on remote side.
        /// </summary>
        IStatusProducer GetStatusProducer();
	}
}
