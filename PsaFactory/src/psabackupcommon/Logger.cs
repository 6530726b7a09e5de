/*
 * The panel backup code's logger. It writes through the migrator's own logger, so its messages
 * reach the same log writers as the rest of the program.
 */
using System;

namespace psabackupcommon.Logger
{
    public static class Logger
    {
        public static void Debug(string message)
        {
            ForeignMigratorCore.Logger.Logger.Debug(message);
        }

        public static void Debug(string message, string details)
        {
            ForeignMigratorCore.Logger.Logger.Debug(message, details);
        }

        public static void Info(string message)
        {
            ForeignMigratorCore.Logger.Logger.Info(message);
        }

        public static void Error(string message, Exception e)
        {
            ForeignMigratorCore.Logger.Logger.Error(message, e.ToString());
        }

        public static void IgnoreError(Exception e)
        {
            ForeignMigratorCore.Logger.Logger.IgnoreError(e);
        }
    }
}
