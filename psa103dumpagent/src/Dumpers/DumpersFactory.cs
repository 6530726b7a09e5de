/*
 * Dumper factory for this agent level; it swaps in the 10.3 ApsPackagesDumper, which adds the
 * global settings and archive lookups to package dumping.
 */
using psadumpschema;
using psa9dumpagent;

namespace psa103dumpagent.Dumpers
{
	public class DumpersFactory : psa101dumpagent.Dumpers.DumpersFactory
	{
		public DumpersFactory(Psa9DumpAgent dumpAgent) : base(dumpAgent)
		{
		}

		protected override psa100dumpagent.Dumpers.ApsPackagesDumper createApsPackagesDumper(Server server, Admin admin)
		{
			return new ApsPackagesDumper(m_dumpAgent, server, admin);
		}
	}
}
