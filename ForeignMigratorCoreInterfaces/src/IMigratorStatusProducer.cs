/*
 * Status producer that also reports connection health and manager state.
 */
namespace ForeignMigratorCore
{
    public interface IMigratorStatusProducer: IStatusProducer
    {
        bool CheckConnection();
        MigratorManagerState GetState();
    }
}
