/*
 * Platform offering several named agents, one of which is selected.
 */
namespace ForeignMigratorCore
{
    public interface IMultiAgentMigratorPlatform
    {
        string[] ImplementedAgents();
        bool SelectAgent(string agentName);
        string SelectedAgent();
    }
}
