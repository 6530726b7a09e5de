/*
 * Adds file sharing to the server dump. After the base server dump, the file sharing settings are
 * written. Unless only configuration is dumped, the fs directory under the virtual hosts directory
 * is also added as content. Server preferences also get the admindumps disk-usage flag from server
 * parameters.
 */
using System;
using psa102dumpagent;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using System.IO;
using psa9dumpagent;
using psa9dumpagent.Dumpers;

namespace psa103dumpagent
{
	public class ServerDumpObject : psa102dumpagent.ServerDumpObject
	{
		private const string c_fileSharingDomainName = "fs";
		private const string MISC_INC_ADMINDUMPS = "include_admindumps";

		public ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, Server server) : base(dumpAgent, owner, server)
		{
		}

		protected override void doServerDump()
		{
			base.doServerDump();
			dumpFileSharing();
		}

		private void dumpFileSharing()
		{
			dumpServerFileSharingSettings();
			if (!DumpEnv.ConfigurationOnly)
			{
				try
				{
					addDirectoryToContent(this.Server, CidType.fileSharingContent, Path.Combine(DumpEnv.VHostDir, c_fileSharingDomainName), Server, c_fileSharingDomainName);
				}
				catch (Exception e)
				{
					// A failure while adding the directory is reported through onError and does
					// not stop the server dump.
					DumpEnv.onError("Unable to backup file sharing", e);
				}
			}
		}

		protected override ServerPreferences dumpServerPreferences()
		{
			ServerPreferences preferences = base.dumpServerPreferences();

			if (serverParams.ContainsKey(MISC_INC_ADMINDUMPS))
			{
				// The match ignores case, so "true" or "TRUE" sets the flag; any other value or a
				// missing key leaves it unset.
				if (0 == String.Compare(serverParams[MISC_INC_ADMINDUMPS], Boolean.TrueString, true))
				{
					preferences.diskUsage.includeAdmindumps = new EmptyTypeEntity();
				}
			}

			return preferences;
		}
	}
}
