using System;

namespace ForeignMigratorCore
{
    /// <summary>
    /// Category of logging.
    /// </summary>
    public enum LogCategory
    {
        /// <summary>
        /// Trace information.
        /// </summary>
        Trace = 0,
        /// <summary>
        /// Admin logging.
        /// </summary>
        Admin = 1
    }
    namespace Logger
    {

        /// <summary>
        /// Log level.
        /// </summary>
        [Flags]
        public enum LogLevel : byte
        {
            Debug = 1,
            Info = 2,
            Warning = 4,
            Error = 8,
            Admin = 0x10,
            // Trace detail below Debug, and an error meant for the admin log too (the mail backup's
            // progress writer tells them apart).
            LowLevel = 0x20,
            AdminError = Admin | Error,
            // The levels of the older FileLog and AdminFileLog.
            File = Info,
            AdmFile = Admin,
        }
    }
}
