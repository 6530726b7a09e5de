/*
 * Trace file log writer whose write check accepts every entry, whatever its level, date, message
 * or details.
 */
using System;

namespace ForeignMigratorCore.Logger
{
    public class InplaceFileLogWriter : TraceFileLogWriter
    {
        public InplaceFileLogWriter(string name, string fileName) : base(name, fileName) {}

        protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            return true;
        }
    }
}
