namespace ForeignMigratorCore
{
    /// <summary>
    /// IScout is basic type for working with remote host
    /// It provides methods for deploying,removing Agent on the foreign (remote)
    /// host,establish connection with agent
    /// </summary>
	public interface IScout : IScoutBase
    {
        #region scout methods
        /// <summary>
        /// Deploy Agent 
        /// for Http agent it deploys scout only because logically http agents should be an part of zalnotor server
        /// </summary>
        /// <returns>True if Agent initialized successfull else false</returns>
        bool DeployAgent(string platformID);
        /// <summary>
        /// Remove Agent form server
        /// </summary>
        void RemoveAgent(string platformID);
        #endregion

        #region Migrator methods
        /// <summary>
        /// Get RemoteFileSystem instance ready for file system access.
        /// </summary>
        /// <param name="dumpDesc">Dump description</param>
        /// <returns>RemoteFileSystem instance.</returns>
        IRemoteFileSystem GetRemoteFileSystem(DumpDescription dumpDesc);
        #endregion

    }
}
