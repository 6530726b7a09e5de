/*
 * Dump environment for this level; it only changes which agent is built, creating a
 * Psa103DumpAgent that shares this environment and the given file name creator.
 */
using psadumpagent;
using psadumpschema;
using psa102dump;
using psa103dumpagent;

namespace psa103dumpagent
{
	public class PsaDumpEnv : psa102dump.PsaDumpEnv
	{
		public PsaDumpEnv(DumpParams _params) : base(_params)
		{ }

		protected override PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator)
		{
			return new Psa103DumpAgent(this, fsCreator);
		}
	}
}
