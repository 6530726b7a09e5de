/*
 * The dump env of the panel 10.1 platform: the 10.0 env with the 10.1 agent.
 */
using psadumpagent;
using psa101dumpagent;

namespace psa101dump
{
    public class PsaDumpEnv : psa100dump.PsaDumpEnv
    {
        public PsaDumpEnv(DumpParams _params) : base(_params) { }

        protected override PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator)
        {
            return new Psa101DumpAgent(this, fsCreator);
        }
    }
}
