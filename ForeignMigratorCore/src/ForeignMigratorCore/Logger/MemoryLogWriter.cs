/*
 * Keeps entries in memory until ExtractAll hands them out and forgets them. The trace and admin
 * kinds take the same levels as their file writers.
 */
using System;
using System.Collections;

namespace ForeignMigratorCore.Logger
{
    public class MemoryLogWriter : AbstractLogWriter
    {
        /// <summary>
        /// Written by logging threads and emptied by ExtractAll, so every access holds its lock.
        /// </summary>
        private readonly ArrayList m_entries = new ArrayList();

        public MemoryLogWriter(string name) : base(name) { }

        protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
        {
            lock (m_entries)
                m_entries.Add(new LogData(level, message, details, date));
        }

        public LogData[] ExtractAll()
        {
            lock (m_entries)
            {
                // The copy and the clear happen under one lock, so an entry written meanwhile
                // lands in this result or in the next one, never in both and never in neither.
                LogData[] result = (LogData[])m_entries.ToArray(typeof(LogData));
                m_entries.Clear();
                return result;
            }
        }
    }

    public class TraceMemoryLogWriter : MemoryLogWriter
    {
        public TraceMemoryLogWriter(string name) : base(name) { }

        protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            // This compares the whole value, so only a level that is exactly Admin is refused.
            return level != LogLevel.Admin;
        }
    }

    public class AdminMemoryLogWriter : MemoryLogWriter
    {
        public AdminMemoryLogWriter(string name) : base(name) { }

        protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            // This is a bit test, so a level is kept when it shares any bit with Admin, Warning or
            // Error.
            return (level & (LogLevel.Admin | LogLevel.Warning | LogLevel.Error)) != 0;
        }
    }
}
