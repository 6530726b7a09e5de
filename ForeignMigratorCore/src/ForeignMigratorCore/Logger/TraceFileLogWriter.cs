/*
 * Appends entries as text lines to a file, creating its folder on the first write. The trace log
 * takes every level but Admin, which goes to the admin log.
 */
using System;
using System.IO;

namespace ForeignMigratorCore.Logger
{
    public class TraceFileLogWriter : AbstractLogWriter
    {
        private readonly string m_fileName;

        public TraceFileLogWriter(string name, string fileName) : base(name)
        {
            m_fileName = fileName;
        }

        protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            return level != LogLevel.Admin;
        }

        protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
        {
            lock (this)
            {
                string dir = Path.GetDirectoryName(m_fileName);
                if (dir != String.Empty && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                using (StreamWriter writer = File.AppendText(m_fileName))
                {
                    writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", date, level, message);
                    if (details != null && details != String.Empty)
                        writer.WriteLine("\t" + details);
                }
            }
        }
    }
}
