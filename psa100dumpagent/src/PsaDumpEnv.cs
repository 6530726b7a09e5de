/*
 * The dump env of the panel 10.0 platform: its dumps are made by the 10.0 agent over the 10.0
 * structure.
 */
using psadumpagent;
using psa100dumpagent;

namespace psa100dump
{
    public class PsaDumpEnv : DumpEnv
    {
        public PsaDumpEnv(DumpParams _params) : base(_params) { }

        protected override PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator)
        {
            return new Psa100DumpAgent(this, fsCreator);
        }

        protected override PsaStructure createPsaStructure(PsaDumpagent dumpAgent)
        {
            return new Psa100Structure(this);
        }
    }
}
