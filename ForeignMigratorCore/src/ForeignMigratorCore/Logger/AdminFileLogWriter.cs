/*
 * The admin log file: the trace file writer that records only Admin, Warning and Error entries.
 */
using System;

namespace ForeignMigratorCore.Logger
{
    public class AdminFileLogWriter : TraceFileLogWriter
    {
        public AdminFileLogWriter(string name, string fileName) : base(name, fileName) { }

        protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            return (level & (LogLevel.Admin | LogLevel.Warning | LogLevel.Error)) != 0;
        }
    }
}
