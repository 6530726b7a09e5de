/*
 * The dump env of the panel 9 platform: its dumps are made by the panel 9 agent over the panel 9
 * structure.
 */
using psadumpagent;
using psa9dumpagent;

namespace psadump
{
    public class PsaDumpEnv : DumpEnv
    {
        public PsaDumpEnv(DumpParams _params) : base(_params) { }

        protected override PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator)
        {
            return new Psa9DumpAgent(this, fsCreator);
        }

        protected override PsaStructure createPsaStructure(PsaDumpagent dumpAgent)
        {
            return new Psa9Structure(this);
        }
    }
}
