/*
 * The panel's quick-info engine and dump component: AgentQuickInfo over the panel's MySQL
 * database (PsaDataBase), and the IBackupDump that DumpWriter drives, which runs the dump env of
 * the panel version (TDumpEnv) on the selected clients and domains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DraveVio;
using psadumpagent;

namespace PleskBackup
{
    /// <summary>The database accessor of AgentQuickInfo: one connection to the panel database.</summary>
    public class PsaDataBase : psaobsolete.PSAMySQLDatabase
    {
    }

    public abstract class PsaInfoBase : AgentQuickInfo, IBackupDump
    {
        protected override Type getDatabaseAccessorType()
        {
            return typeof(PsaDataBase);
        }

        public virtual void PreProcessDump(string backupDir)
        {
        }

        public virtual void PostProcessDump(string backupDir)
        {
        }

        public abstract string DumpSelected(string backupDir, ArrayList selectedClients, ArrayList selectedDomains, BackupSettings backupSettings);
    }

    public class PsaInfo<TDumpEnv> : PsaInfoBase where TDumpEnv : DumpEnv
    {
        /// <returns>The path of the dump's XML file.</returns>
        public override string DumpSelected(string backupDir, ArrayList selectedClients, ArrayList selectedDomains, BackupSettings backupSettings)
        {
            DumpParams dumpParams = new DumpParams();
            dumpParams.DumpDirectory = backupDir;
            foreach (string client in selectedClients)
                dumpParams.SelectedClients.Add(client);
            foreach (string domain in selectedDomains)
                dumpParams.SelectedDomains.Add(domain);
            TDumpEnv env = (TDumpEnv)Activator.CreateInstance(typeof(TDumpEnv), dumpParams);
            return env.Dump();
        }
    }
}
