/*
 * Backs up Site Builder data by running the PHP utility sb/utils/bru.php under the panel root. It
 * runs either for one site, identified by its Site Builder id, or for server settings. The nested
 * builder assembles the utility's command-line arguments. The dump methods then pick a temp result
 * path, run the utility, and attach the archive found at that path with ".zip" appended. Both the
 * bare path and the .zip path are removed afterwards whether or not the run succeeded.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using ForeignMigratorCore;
using psa9dumpagent;
using psadumpagent;
using psabackupcommon;
using psadumpschema.Types;
using psadumpschema;

namespace psa100dumpagent
{
    internal sealed class SiteBuilderDumpObject : PSADumpObject
    {
        /// <summary>
        /// The archive is read from the result path with this suffix added, and that suffixed file
        /// is also cleaned up.
        /// </summary>
        private const string c_siteBuilderDumpExtension = ".zip";

        /// <summary>
        /// Collects "--name=value" arguments for the backup utility. It starts with a bare --backup
        /// flag and --log=stdout, so the utility's log comes back as process output.
        /// </summary>
        private class BackupUtilityCommandLineBuilder
        {
            internal enum Target : byte
            {
                Site,
                Server
            }

            private Dictionary<string, string> m_args = new Dictionary<string, string>();
            private const string c_backupUtilityRelativePath = @"sb\utils\bru.php";

            public BackupUtilityCommandLineBuilder()
            {
                m_args.Add("backup", null);
                m_args.Add("log", "stdout");
            }

            /// <summary>
            /// Write-only; maps Site to "--target=site" and Server to "--target=server_settings".
            /// </summary>
            public Target DumpType
            {
                set
                {
                    switch (value)
                    {
                        case Target.Site:
                            m_args["target"] = "site";
                            break;
                        case Target.Server:
                            m_args["target"] = "server_settings";
                            break;
                    }
                }
            }

            /// <summary>
            /// Rejects null or empty ids with ArgumentException before they can become an empty
            /// --uuid argument.
            /// </summary>
            public string SiteUuid
            {
                set
                {
                    if (String.IsNullOrEmpty(value))
                    {
                        throw new ArgumentException("Site UUID is null or empty string");
                    }
                    m_args["uuid"] = value;
                }
            }

            /// <summary>
            /// The getter throws InvalidOperationException until a file has been set, so callers
            /// must assign it before reading it.
            /// </summary>
            public string ResultFile
            {
                get
                {
                    if (!m_args.ContainsKey("file"))
                    {
                        throw new InvalidOperationException("Result file name is not specified");
                    }
                    return m_args["file"];
                }
                set
                {
                    if (String.IsNullOrEmpty(value))
                    {
                        throw new ArgumentException("Result file is null or empty string");
                    }
                    m_args["file"] = value;
                }
            }

            /// <summary>
            /// Builds the escaped utility path followed by one argument per entry. A null value
            /// yields a bare flag such as " --backup"; any other value becomes " --name=value" with
            /// the value escaped.
            /// </summary>
            public string GetCommandLine()
            {
                StringBuilder cmd = new StringBuilder(ExecUtils.escapeCmdArgument(Path.Combine(CommonEnv.RootDir, c_backupUtilityRelativePath)));
                foreach (string arg in m_args.Keys)
                {

                    if (m_args[arg] != null)
                    {
                        cmd.AppendFormat(" --{0}={1}", arg, ExecUtils.escapeCmdArgument(m_args[arg]));
                    }
                    else
                    {
                        cmd.AppendFormat(" --{0}", arg);
                    }
                }
                return cmd.ToString();
            }

            public bool IsBackupUtilExists()
            {
                return File.Exists(Path.Combine(CommonEnv.RootDir, c_backupUtilityRelativePath));
            }
        }

        /// <summary>
        /// Set only by the Site constructor; dumpSite reads its siteBuilderSiteId, so the server
        /// constructor leaves it null.
        /// </summary>
        private Phosting m_phosting;

        public SiteBuilderDumpObject(Psa9DumpAgent dumpAgent, Server owner) : base(dumpAgent, owner) { }

        public SiteBuilderDumpObject(Psa9DumpAgent dumpAgent, Site owner, Phosting phosting)
            : base(dumpAgent, owner)
        {
            m_phosting = phosting;
        }
        /// <summary>
        /// Site Builder archives are content, so nothing is produced in configuration-only,
        /// mail-only or database-only runs. Owners that are neither Site nor Server are ignored.
        /// </summary>
        public override void dump()
        {
            if (!DumpEnv.ConfigurationOnly && !DumpEnv.OnlyMail && !DumpEnv.OnlyDatabase)
            {
                if (Owner is Site)
                {
                    dumpSite();
                }
                else if (Owner is Server)
                {
                    dumpServer();
                }
            }
        }

        private void dumpSite()
        {

            // A missing utility is only logged at debug level and the site dump is silently
            // skipped.
            BackupUtilityCommandLineBuilder cmdBuilder = new BackupUtilityCommandLineBuilder();
            if (!cmdBuilder.IsBackupUtilExists())
            {
                DumpEnv.addDebug("Unable to find SiteBuilder backup utility to create domain backup.");
                return;
            }

            cmdBuilder.DumpType = BackupUtilityCommandLineBuilder.Target.Site;
            // A null or empty Site Builder id throws ArgumentException here, and this method does
            // not catch it.
            cmdBuilder.SiteUuid = m_phosting.siteBuilderSiteId;
            cmdBuilder.ResultFile = CommonEnv.GetTempFileName();
            // A file left at the fresh temp path is removed before the utility runs.
            if (File.Exists(cmdBuilder.ResultFile))
            {
                File.Delete(cmdBuilder.ResultFile);
            }
            try
            {
                // The file is attached under the phosting with type phosting and the name
                // "sb_site".
                runSiteBuilderBackup(cmdBuilder);
                addFileToContent(m_phosting, CidType.VALUE_PHOSTING250, cmdBuilder.ResultFile + c_siteBuilderDumpExtension, Owner, "sb_site");
            }
            finally
            {
                // Both paths are removed in finally, so temp files do not pile up even when the
                // backup or attachment throws.
                saftyRemoveFile(cmdBuilder.ResultFile);
                saftyRemoveFile(cmdBuilder.ResultFile + c_siteBuilderDumpExtension);
            }
        }

        private void dumpServer()
        {
            BackupUtilityCommandLineBuilder cmdBuilder = new BackupUtilityCommandLineBuilder();
            if (!cmdBuilder.IsBackupUtilExists())
            {
                DumpEnv.addDebug("Unable to find SiteBuilder backup utility to create server backup.");
                return;
            }

            // Unlike the site case, no uuid is set, so the utility backs up server settings only.
            cmdBuilder.DumpType = BackupUtilityCommandLineBuilder.Target.Server;
            cmdBuilder.ResultFile = CommonEnv.GetTempFileName();
            if (FileUtils.IsFileExists(cmdBuilder.ResultFile))
            {
                FileUtils.DeleteFile(cmdBuilder.ResultFile);
            }

            try
            {
                runSiteBuilderBackup(cmdBuilder);
                addFileToContent(Owner, CidType.VALUE_SERVER40, cmdBuilder.ResultFile + c_siteBuilderDumpExtension, Owner, "sb_server");
            }
            finally
            {
                saftyRemoveFile(cmdBuilder.ResultFile);
                saftyRemoveFile(cmdBuilder.ResultFile + c_siteBuilderDumpExtension);
            }
        }

        /// <summary>
        /// Deletes the file if present; a failed delete is passed to ignoreException instead of
        /// propagating, so cleanup in finally cannot mask an earlier exception.
        /// </summary>
        private void saftyRemoveFile(string filename)
        {
            if (File.Exists(filename))
            {
                try
                {
                    File.Delete(filename);
                }
                catch (Exception ex)
                {
                    DumpEnv.ignoreException(ex);
                }
            }
        }

        /// <summary>
        /// The utility's output is only logged, not checked; the outcome shows up only in whether
        /// the expected archive exists.
        /// </summary>
        private void runSiteBuilderBackup(BackupUtilityCommandLineBuilder commandLineBuilder)
        {
            string siteBuilderOutput = DumpEnv.execPhpUtil(commandLineBuilder.GetCommandLine());
            DumpEnv.addDebug(string.Format("SiteBuilder backup utility ouput: {0}", siteBuilderOutput));
        }

    }
}
