using System;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Here git we put any states availible in Migratorcore Manager
	/// </summary>
	[Flags]
	public enum MigratorManagerState
	{
        /// <summary>
        /// Unknown state
        /// </summary>
		None = 0,
		ScoutDeployed = 1,
		PlatformSelected = 4,
        AccountsSelected = 8,
		DumpStarted = 16,
		DumpCreated = 32,
		DumpDownloaded = 64,
		DumpNormalized = 128,
		DumpTransformed = 256,
		DumpRestored = 512,
        InplacePrepared = 1024,
        InplaceUnInstalled = 2048,
        InplaceAfterBackupDone = 4096,
		DumpPrepared = DumpCreated | DumpDownloaded | DumpNormalized | DumpTransformed
	}

	/// <summary>
	/// Migrator Core Manager
	/// </summary>
	public interface IMigratorCoreManager
	{
		/// <summary>
		/// Retrieves IAgent object.
		/// </summary>
		IAgent GetAgent();

		/// <summary>
		/// This method switches MigratorCoreManager to another conditions object,all data will be storage in directory specified
		/// here by <c>workingDirectory</c>
		/// </summary>
		/// <param name="workDirectory">location of Manager objects</param>
        /// <param name="configName">Configuration name.</param>
        void Load(string workDirectory, string configName);

		/// <summary>
		/// Resources and output files directory
		/// </summary>
		string WorkingDirectory { get; }
        /// <summary>
        /// Configuration name.
        /// </summary>
        string ConfigName { get; }
		ConnectionParameters ConnParameters{ get;}
		MigratorManagerState State{get;}

        /// <summary>
        /// Deploy scout to remote server by using <see cref="IRemoteFileSystem"/> or by invoking <see cref="IUnixMigratorPlatform"/>'s methods.
        /// Do nothing if remote file system doesn't support this.
        /// </summary>
        /// <param name="conParams">Connection parameters.</param>
        void DeployScout(ConnectionParameters conParams);

        /// <summary>
        /// Removes scout from remote server, usually triggered immediately after operation is complete.
        /// Do nothing if remote file system doesn't support this.
        /// </summary>
		void RemoveScout();

        /// <summary>
        /// Get information about remote host environment by using <see cref="IRemoteFileSystem"/> 
        /// or by invoking <see cref="IUnixMigratorPlatform"/>'s methods.
        /// </summary>
        /// <returns>XML with host information.</returns>
		string GetHostInfo();

		/// <summary>
		/// selects platform for migration - Agent will be activated here
		/// </summary>
		/// <param name="platformID">platform which will be migrated</param>
		/// <param name="migrParams">Required argument </param>
		void SelectPlatform(string platformID, MigrationParameters migrParams);

		/// <summary>
		/// Least XML document which has common and clients tags	
		/// it may look like this
		/// <common>
		/// </common>
		/// <clients>
		///		<client>
		///			<name>client1</name>
		///		</client>
		/// </clients>
		/// </summary>
		/// <returns>String with accounts quick info</returns>
		string GetAccounts();
		/// <summary>
		/// Pass client names to corresponded migration platform from Account Settings
		/// </summary>
		/// <param name="accounts">Array list with names</param>
        /// <param name="domains">Array list with domains</param>
        [Obsolete]
		void SelectAccounts(System.Collections.ArrayList accounts, System.Collections.ArrayList domains);

        void SelectAccounts(string accounts);

        /// <summary>
        /// Gets info about IP addresses present on existing account.
        /// This method need doesn't work for non-hosting platforms.
        /// </summary>
        /// <returns>IP Map</returns>
        string GetIPAddressesMap();

        /// <summary>
        /// Sets IP Map.
        /// This method does nothing for non-hostings. 
        /// </summary>
        /// <param name="ipInfo">IP Map</param>
        void SetIPAddressesMap(string ipInfo);

		/// <summary>
		/// Does backup - dump just creating on host, will not be downloaded
		/// </summary>
        /// <param name="deleteDump">
        /// Dumps will be deleted from remote dir, only IInplaceMigratorPlatform, error avoiding while transferring.
        /// </param>
        /// <param name="skipDownloadDump">
        /// Dumps will not be downloaded, use with deleteDump only for saving space while transfering dump.
        /// </param>
        void Backup(bool deleteDump, bool skipDownloadDump);

		/// <summary>
		/// Downloads dumps from scout's dump directory.
		/// </summary>
        /// <param name="deleteDump"> Dumps (and directories) will be deleted from remote dir, for IInplaceMigratorPlatform only, error avoiding while transferring. </param>
		void DownloadDump(bool deleteDump);

		/// <summary>
		/// Dump transformation
		/// </summary>
		void TransfomDump();
		
		/// <summary>
		/// Dump restoring
		/// </summary>
		void Restore();
        void Restore(string clientLogin);

		string BackupHistoryFileName
		{
			get;
		}

		string RestoreHistoryFileName
		{
			get;
		}

		void SelectClient(string ClientAccount);
        /// <summary>
        /// Set some nonstandard migration parameters for specified migration task.
        /// </summary>
        /// <param name="parameterName">Parameter name</param>
        /// <param name="value">Parameter value</param>
		void SetMigrationParameter(string parameterName, object value);
    }
}
