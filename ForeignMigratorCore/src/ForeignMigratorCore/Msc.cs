/*
 * Common handling of a caught exception: it is logged as an error when asked, then thrown on
 * with its own stack trace when asked.
 */
using System;
using System.Runtime.ExceptionServices;

namespace ForeignMigratorCore
{
    public class Msc
    {
        public static void HandleException(Exception e, bool throwFurther, bool writeLog)
        {
            if (writeLog)
                Logger.Logger.Error(e.Message, e.ToString());
            if (throwFurther)
                ExceptionDispatchInfo.Capture(e).Throw();
        }
    }
}
