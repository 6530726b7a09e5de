/*
 * Runs one backup dump into the directory named by a dump description. GetDump creates that
 * directory, then calls the IBackupDump component's PreProcessDump, DumpSelected and
 * PostProcessDump in that order with the same directory. Which accounts are dumped comes from the
 * quick-info engine: all known clients and domains when no selection is given, or those parsed
 * from an accountslist XML. The description object is stored and handed back.
 */
using System;
using System.IO;
using System.Collections;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace DraveVio
{
    /// <summary>
    /// Holds the description of the dump in progress in a field, so GetDump calls on one instance
    /// must not overlap.
    /// </summary>
    public class DumpWriter
    {
        private IAgentQuickInfo m_quickInfoEngine;
        private IBackupDump m_backupDump;
        private DumpDescription m_dumpDesc;
        private string m_backupDirectory;

        public DumpWriter(IAgentQuickInfo quickInfoEngine, IBackupDump backupDump)
        {
            m_quickInfoEngine = quickInfoEngine;
            m_backupDump = backupDump;
        }

        string createDumpDirectories()
        {
            string exportedDataDir = m_dumpDesc.m_RemoteNativeDumpDirectory;
            // Adds a trailing slash unless one is there: C:\dumps becomes C:\dumps/, while dumps/
            // stays as it is.
            m_backupDirectory = exportedDataDir + (exportedDataDir.EndsWith("/") || exportedDataDir.EndsWith("\\") ? "" : "/");

			try
			{
			    FileUtils.CreateDirectory(m_backupDirectory, true);
			}
			catch (Exception e)
			{
				// A directory failure is rethrown as MigratorException, so no dump step runs.
				throw new MigratorException(string.Format("Could not create dump directory ({0})", m_backupDirectory), e);
			}
			return m_backupDirectory;
        }

        /// <summary>
        /// Launch the dump of data for requested accounts
        /// </summary>
        /// <param name="dumpDesc">Description form the dump</param>
        /// <param name="accountsInfo">
        /// List of accounts for dump as Xml string or NULL to dump everything.
        /// You can get this list from Agent Quick Info first
        /// </param>
        /// <returns>The updated dump description</returns>
        public DumpDescription GetDump(DumpDescription dumpDesc, string accountsInfo)
        {
            if (dumpDesc == null) throw new ArgumentNullException("dumpDesc");
            Logger.Debug(string.Format("DumpWriter::GetDump started. accountsInfo ({0})", accountsInfo));

            // Must be stored before createDumpDirectories, which reads the directory from this
            // field.
            m_dumpDesc = dumpDesc;
            string backupDir = createDumpDirectories();

            // Runs before the account selection is worked out, so it sees no selection.
            m_backupDump.PreProcessDump(backupDir);

            ArrayList clientList; ArrayList domainList;
            BackupSettings backupSettings;

            // If no accounts are selected then export everything
            if (accountsInfo == null)
            {
                // Dumping everything uses default settings, with OnlyHosting false.
                backupSettings = new BackupSettings();
                m_quickInfoEngine.getAllClientsAndDomains(out clientList, out domainList);
            }
            else
            {
                m_quickInfoEngine.parseClientsAndDomains(accountsInfo, out clientList, out domainList, out backupSettings);
            }
            // Dump out the accounts that were collected
            m_backupDump.DumpSelected(backupDir, clientList, domainList, backupSettings);

            // Runs only if DumpSelected returns without throwing; its return value is not used.
            m_backupDump.PostProcessDump(backupDir);

            Logger.Debug("DumpWriter::GetDump successfully finished");

            // The same object that was passed in.
            return m_dumpDesc;
        }
    }
}
