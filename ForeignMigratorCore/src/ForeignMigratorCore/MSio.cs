/*
 * Read stage markers, and a callback that receives an object together with its stage.
 */
namespace ForeignMigratorCore
{
    public enum ReadStage { Begin, End };

    public delegate bool ReadCallback(object obj, ReadStage stage);
}
