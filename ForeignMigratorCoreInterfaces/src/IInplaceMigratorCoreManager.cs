namespace ForeignMigratorCore
{
    /// <summary>
    /// Interface implemented by session object providing communication between platform and remote parts.
    /// </summary>
    public interface IInplaceMigratorCoreManager
    {
        /// <summary>
        /// Prepare inplace migration.
        /// </summary>
        void PrepareInplaceMigration();

        /// <summary>
        /// Uninstall foreign platform at scout side.
        /// </summary>
        void UnInstallPlatform();

        /// <summary>
        /// After successful backup.
        /// </summary>
        void AfterSuccessfulBackup();

        void BeforeRestoreToZalnotor();

        /// <summary>
        /// Gets migration state.
        /// </summary>
        /// <returns>State string as returned by IInplaceMigratorPlatform.getMigrationState().</returns>
        string GetMigrationState();

        /// <summary>
        /// Method for migrating mail settings and other settings from foreign mail server to Zalnotor server.
        /// </summary>
        void ConfigurePlatformInZalnotor();
    }
}
