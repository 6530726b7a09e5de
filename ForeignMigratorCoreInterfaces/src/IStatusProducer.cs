/*
 * Anything that can report its current status as XML text.
 */
namespace ForeignMigratorCore
{
    public interface IStatusProducer
    {
        string GetStatusXml();
    }
}
