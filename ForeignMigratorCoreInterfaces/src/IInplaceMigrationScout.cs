namespace ForeignMigratorCore
{
	/// <summary>
	/// Interface implemented by remoting object provided by scout taking part in inplace migration. It is used by IInplaceMigratorPlatform.
	/// </summary>
	public interface IInplaceMigrationScout
	{
        /// <summary>
        /// Does inplace migration preparing on remote side and it is timeout safe
        /// </summary>
        /// <param name="platformID">platformID</param>
        /// <returns>modified DumpDescription</returns>
		DumpDescription PreparePlatformForInplaceMigration(string platformID, DumpDescription dumpDesc);


        /// <summary>
        /// Uninstalls foreigh platform which data will be migrated
        /// </summary>
        void UnInstallPlatform(string platformID);

        /// <summary>
        /// Does any foreigh platform specific zalnotor configuration
        /// </summary>
        /// <param name="platformID">platform id</param>
        /// <param name="dumpDesc">Dump Description</param>
        /// <returns>modified DumpDescription</returns>
        DumpDescription AfterSuccessfulBackup(string platformID, DumpDescription dumpDesc);

        DumpDescription BeforeRestoreToZalnotor(string platformID, DumpDescription dumpDesc);
    }
}
