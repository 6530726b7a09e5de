/*
 * Base class for log sinks: every WriteLog overload funnels into the four-argument form, which
 * asks enableWrite whether to record the entry and then calls physicalWrite. Overloads without a
 * date stamp the entry with local DateTime.Now, and subclasses filter entries by overriding
 * enableWrite, which accepts everything by default.
 */
using System;

namespace ForeignMigratorCore.Logger
{
    public abstract class AbstractLogWriter
    {
        private readonly string m_name;

        public string Name
        {
            get { return m_name; }
        }

        public AbstractLogWriter(string name)
        {
            m_name = name;
        }

        /// <summary>
        /// logData must be non-null; its fields are passed on unchanged.
        /// </summary>
        public void WriteLog(LogData logData)
        {
            WriteLog(logData.Level, logData.Date, logData.Message, logData.DetailMessage);
        }

        public void WriteLog(LogLevel level, string message, string details)
        {
            WriteLog(level, DateTime.Now, message, details);
        }

        public void WriteLog(LogLevel level, DateTime dateTime, string message, string details)
        {
            if (enableWrite(level, dateTime, message, details))
                physicalWrite(level, dateTime, message, details);
        }

        protected virtual bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            return true;
        }

        protected abstract void physicalWrite(LogLevel level, DateTime date, string message, string details);
    }
}
