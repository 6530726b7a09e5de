/*
 * The dumpers of the panel 10.1 agent: those of 10.0, the base that the 10.3 factory extends.
 */
using psa9dumpagent;

namespace psa101dumpagent.Dumpers
{
    public class DumpersFactory : psa100dumpagent.Dumpers.DumpersFactory
    {
        public DumpersFactory(Psa9DumpAgent dumpAgent) : base(dumpAgent) { }
    }
}
