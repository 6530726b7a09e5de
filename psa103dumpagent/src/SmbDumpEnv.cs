/*
 * The dump env of the panel's small business edition: the 10.3 env, whose agent dumps the
 * edition's users and roles with their file sharing accounts.
 */
using psadumpagent;

namespace smbdumpagent
{
	public class SmbDumpEnv : psa103dumpagent.PsaDumpEnv
	{
		public SmbDumpEnv(DumpParams _params) : base(_params)
		{ }
	}
}
