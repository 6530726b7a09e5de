/*
 * The agent of the panel 8.6 platform: the panel agent with the 8.6 platform's ID, dumping through
 * the oldest panel dump env (psadump).
 */
using PleskAgent;
using PleskBackup;

namespace Plesk86Agent
{
    public class Plesk86Agent : IPleskAgent
    {
        public string PlatformID { get { return "{6350B4FD-A56E-4d26-A860-18F2B78DB5DA}"; } }
    }

    public class Plesk86AgentImpl : PleskAgentImpl<PsaInfo<psadump.PsaDumpEnv>, Plesk86Agent>
    {
    }
}
