/*
 * Base of the dumpers: a dumper reads one kind of panel data (templates, mail, APS packages...)
 * for the dump objects, with the dump env and its database at hand.
 */
namespace psadumpagent.Dumpers
{
    public abstract class Dumper
    {
        private readonly DumpEnv m_dumpEnv;

        protected Dumper(DumpEnv dumpEnv)
        {
            m_dumpEnv = dumpEnv;
        }

        public DumpEnv DumpEnv { get { return m_dumpEnv; } }
        public PSADatabase Db { get { return m_dumpEnv.db; } }
    }
}
