/*
 * Trace file log writer that adds no behaviour of its own; it only passes its name and file name
 * to the base.
 */
namespace ForeignMigratorCore.Logger
{
    public class InplaceTraceFileLogWriter : TraceFileLogWriter
    {
        public InplaceTraceFileLogWriter(string name, string fileName) : base(name, fileName) { }
    }
}
