/*
 * Lets callers query an agent's status and its information as XML.
 */
namespace ForeignMigratorCore
{
    public interface IAgentStatusProvider
    {
        AgentStatus GetStatus();
        string GetInfoXml();
    }
}
