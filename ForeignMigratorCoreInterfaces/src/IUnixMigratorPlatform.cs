using System;
using System.Collections;
using System.Collections.Generic;

namespace ForeignMigratorCore
{
	/// <summary>
	/// IUnixMigrationPlatform provides Unix interface
	/// Provides all methods required for Unix host from the other 
    /// (non Unix from example Zalnotor) side  
	/// </summary>
	public interface IUnixMigratorPlatform
	{
        /// <summary>
        /// Returns Unix Agent wich should be deployed to remote host
        /// </summary>
		IAgent GetUnixAgent(Guid sessionKey, IUnixConnection unixConnection);

        /// <summary>
        /// Gets hashtable of Unix agent file names as key and description as vlaue.
        /// </summary>
        Hashtable GetAgentFileNames();

		string AgentSourceFolder { get; }
		string AgentTargetFolder { get; }

		string AgentQuickInfoScript { get; }
		string AgentQuickInfoScriptArgs { get; }
		string AgentDumpSelectedScript(ArrayList selectedClients, ArrayList selectedDomains);
		string AgentDumpSelectedScriptArgs(Dictionary<string,object> backupParams, ArrayList selectedResellers, ArrayList selectedClients, ArrayList selectedDomains);

		string AgentDumpAllScript();
		string AgentDumpAllScriptArgs(Dictionary<string,object> backupParams);

		string AgentGetContentListCmd();
		string AgentGetContentListCmdArgs();

		DumpFormat DumpFormat { get; }

		string AgentQuickInfoFile { get; }
		string AgentDumpFile { get; }
		string AgentDumpStatusFile { get; }
		string AgentXsltFile { get; }
	}
}
