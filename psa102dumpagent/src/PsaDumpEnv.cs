/*
 * The dump env of the panel 10.2 platform: the 10.2 agent over the 10.2 structure, which reads
 * hosting and forwarding through the agent's IpDumper. psa103dumpagent.PsaDumpEnv extends it.
 */
using psadumpagent;
using psa102dumpagent;

namespace psa102dump
{
    public class PsaDumpEnv : psa101dump.PsaDumpEnv
    {
        public PsaDumpEnv(DumpParams _params) : base(_params) { }

        protected override PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator)
        {
            return new Psa102DumpAgent(this, fsCreator);
        }

        protected override PsaStructure createPsaStructure(PsaDumpagent dumpAgent)
        {
            return new Psa102Structure((Psa102DumpAgent)dumpAgent);
        }
    }
}
