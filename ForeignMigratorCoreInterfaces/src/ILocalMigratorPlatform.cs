/*
 * Marks a platform that runs on the local host; MigratorPlatformsManager keeps only these in
 * local mode.
 */
namespace ForeignMigratorCore
{
    public interface ILocalMigratorPlatform : IMigratorPlatform
    {
    }
}
