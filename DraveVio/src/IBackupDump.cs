using System.Collections;

namespace DraveVio
{
    /// <summary>
    /// Provides the dump functionality for migrator core data
    /// </summary>
    public interface IBackupDump
    {
        /// <summary>
        /// Called befor Dumping selected accounts
        /// </summary>
        /// <param name="backupDir">Directory for dump data</param>
        void PreProcessDump(string backupDir);

        /// <summary>
        /// Called after Dumping selected accounts
        /// </summary>
        /// <param name="backupDir">Directory for dump data</param>
        void PostProcessDump(string backupDir);

        /// <summary>
        /// Dump selected
        /// </summary>
        /// <param name="backupDir">Directory for dump data</param>
        /// <param name="selectedClients">List of clients</param>
        /// <param name="selectedDomains">List of domains</param>
        /// <returns>Return the list of mailboxes as XML string</returns>
        string DumpSelected(string backupDir, ArrayList selectedClients, ArrayList selectedDomains, BackupSettings backupSettings);
    }
}
