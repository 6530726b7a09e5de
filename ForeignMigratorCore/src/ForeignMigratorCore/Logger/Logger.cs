/*
 * The process-wide log: every entry goes to each registered AbstractLogWriter, which decides by
 * itself whether to record it. Errors handed to RegisterError and logged warnings are also kept
 * until ProcessRegisteredErrors/ProcessRegisteredWarnings raise OnError/OnWarning for each; an
 * entry whose handler does not cancel it is thrown from there. CloseSession forgets the rest.
 */
using System;
using System.Collections;

namespace ForeignMigratorCore.Logger
{
    public class Logger
    {
        private static readonly ArrayList m_writers = new ArrayList();
        private static readonly ArrayList m_errors = new ArrayList();
        private static readonly ArrayList m_warnings = new ArrayList();

        public static event ErrorEventHandler OnError;
        public static event ErrorEventHandler OnWarning;

        /// <summary>
        /// A writer with the name of one already registered replaces it.
        /// </summary>
        public static void AddLogWriter(AbstractLogWriter logWriter)
        {
            lock (m_writers)
            {
                AbstractLogWriter old = GetLogWriter(logWriter.Name);
                if (old != null)
                    m_writers.Remove(old);
                m_writers.Add(logWriter);
            }
        }

        public static AbstractLogWriter GetLogWriter(string name)
        {
            lock (m_writers)
            {
                foreach (AbstractLogWriter writer in m_writers)
                    if (writer.Name == name)
                        return writer;
            }
            return null;
        }

        /// <summary>
        /// A writer that fails is skipped, so logging never breaks the caller.
        /// </summary>
        public static void Log(LogLevel level, string message, string details)
        {
            DateTime now = DateTime.Now;
            AbstractLogWriter[] writers;
            lock (m_writers)
                writers = (AbstractLogWriter[])m_writers.ToArray(typeof(AbstractLogWriter));
            foreach (AbstractLogWriter writer in writers)
            {
                try
                {
                    writer.WriteLog(level, now, message, details);
                }
                catch (Exception)
                {
                }
            }
        }

        public static void Debug(string message) { Log(LogLevel.Debug, message, String.Empty); }
        public static void Debug(string message, string details) { Log(LogLevel.Debug, message, details); }
        public static void Info(string message) { Log(LogLevel.Info, message, String.Empty); }
        public static void Info(string message, string details) { Log(LogLevel.Info, message, details); }
        public static void Admin(string message) { Log(LogLevel.Admin, message, String.Empty); }
        public static void Admin(string message, string details) { Log(LogLevel.Admin, message, details); }
        public static void Error(string message) { Log(LogLevel.Error, message, String.Empty); }
        public static void Error(string message, string details) { Log(LogLevel.Error, message, details); }
        public static void Warning(string message) { Warning(message, String.Empty); }

        public static void Warning(string message, string details)
        {
            Log(LogLevel.Warning, message, details);
            lock (m_warnings)
                m_warnings.Add(new MigratorException(message));
        }

        /// <summary>
        /// Records an exception that the caller has dealt with, at debug level only.
        /// </summary>
        public static void IgnoreError(Exception e)
        {
            Log(LogLevel.Debug, "Ignored error: " + e.Message, e.ToString());
        }

        public static void IgnoreError(string message, Exception e)
        {
            Log(LogLevel.Debug, "Ignored error: " + message, e.ToString());
        }

        public static void RegisterError(Exception e)
        {
            Log(LogLevel.Error, e.Message, e.ToString());
            lock (m_errors)
                m_errors.Add(e);
        }

        public static void ProcessRegisteredErrors()
        {
            process(m_errors, OnError);
        }

        public static void ProcessRegisteredWarnings()
        {
            process(m_warnings, OnWarning);
        }

        /// <summary>
        /// With processRegistered the kept entries are processed first, else they are dropped.
        /// </summary>
        public static void CloseSession(bool processRegistered)
        {
            try
            {
                if (processRegistered)
                {
                    ProcessRegisteredErrors();
                    ProcessRegisteredWarnings();
                }
            }
            finally
            {
                lock (m_errors) m_errors.Clear();
                lock (m_warnings) m_warnings.Clear();
            }
        }

        /// <summary>
        /// The list is emptied before the handlers run; the first entry that no handler cancels is
        /// thrown and the entries after it are lost.
        /// </summary>
        private static void process(ArrayList list, ErrorEventHandler handler)
        {
            Exception[] entries;
            lock (list)
            {
                entries = (Exception[])list.ToArray(typeof(Exception));
                list.Clear();
            }
            foreach (Exception e in entries)
            {
                ErrorEventArgs args = new ErrorEventArgs(e);
                if (handler != null)
                    handler(null, args);
                if (!args.Canceled)
                    throw e;
            }
        }
    }
}
