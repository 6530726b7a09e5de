using System;

namespace ForeignMigratorCore
{
    [Flags]
    public enum InplaceMigrationInfo
    {
        None = 0,
        CanUninstall = 1,
        MustUninstall = 2,
        BackupBeforeUninstall = 4,
        /// <summary>
        /// Platform is doing hosting. Required IInplaceMigratorPlatform to create IP-map.
        /// </summary>
        HostingPanelPlatform = 0x10,
        /// <summary>
        /// Platform is a smaller solution that can be used together with other hosting platforms.
        /// </summary>
        ComponentPlatform = 0x20
    }

    /// <summary>
    /// Platform interface with inplace migration support.
    /// </summary>
    public interface IInplaceMigratorPlatform : ILocalMigratorPlatform
    {
        /// <summary>
        /// Gets platform information about inplace migration. 
        /// </summary>
        InplaceMigrationInfo InplaceMigrationInfo { get; }

        /// <summary>
        /// Checks if platform has inplace migration support.
        /// </summary>
        bool HasInplaceMigration { get; }

        /// <summary>
        /// Prepare inplace migration.
        /// </summary>
        /// <param name="dumpDesc">Dump description.</param>
        /// <returns>Modified dump description.</returns>
        DumpDescription PrepareInplaceMigration(DumpDescription dumpDesc);

        /// <summary>
        /// After successful backup.
        /// </summary>
        /// <param name="dumpDesc">Dump description.</param>
        /// <returns>Modified dump description.</returns>
        DumpDescription AfterSuccessfulBackup(DumpDescription dumpDesc);

        DumpDescription BeforeRestoreToZalnotor(DumpDescription dumpDesc);

        /// <summary>
        /// Full uninstall.
        /// </summary>
        void UnInstall();
    }
}
