/*
 * Static, application-wide relay for progress and log notifications: working code calls
 * StartProgress, StepProgress, AddLog, AddMigrLog or AddDbgMigrLog, and each call is passed to the
 * handlers subscribed to the matching static event. Handlers are kept in private static delegate
 * fields, so a subscription lasts until it is removed and is shared by every caller. A call with
 * no subscriber does nothing.
 */
namespace ForeignMigratorCore
{
    public delegate void StartProgressDelegate(string title, string description, int total);
    public delegate void StepProgressDelegate(string title, int step);
    public delegate void AddLogDelegate(string logStr);
    public delegate void AddMigrLogDelegate(string logStr);
    public delegate void AddDbgMigrLogDelegate(string lodStr);

    public class MigrationEvents
    {
        #region Delegates
        private static StartProgressDelegate onStartProgress = null;
        private static StepProgressDelegate onStepProgress = null;
        private static AddLogDelegate onAddLog = null;
        private static AddMigrLogDelegate onAddMigrLog = null;
        private static AddDbgMigrLogDelegate onAddDbgMigrLog = null;
        #endregion

        #region Events
        /// <summary>
        /// Custom accessors keep the combined delegate in a private field, so outside code can
        /// subscribe and unsubscribe but cannot raise or clear the event.
        /// </summary>
        public static event StartProgressDelegate StartProgressEvent
        {
            add { onStartProgress += value; }
            remove { onStartProgress -= value; }
        }
        public static event StepProgressDelegate StepProgressEvent
        {
            add { onStepProgress += value; }
            remove { onStepProgress -= value; }
        }
        public static event AddLogDelegate AddLogEvent
        {
            add { onAddLog += value; }
            remove { onAddLog -= value; }
        }
        public static event AddMigrLogDelegate AddMigrLogEvent
        {
            add { onAddMigrLog += value; }
            remove { onAddMigrLog -= value; }
        }
        public static event AddDbgMigrLogDelegate AddDbgMigrLogEvent
        {
            add { onAddDbgMigrLog += value; }
            remove { onAddDbgMigrLog -= value; }
        }
        #endregion

        #region Methods
        public static void StartProgress(string title, string description, int total)
        {
            // Handlers run in subscription order on the calling thread; an exception from one
            // skips the rest and reaches the caller.
            if (onStartProgress != null)
                onStartProgress(title, description, total);
        }

        public static void StepProgress(string title, int step)
        {
            if (onStepProgress != null)
                onStepProgress(title, step);
        }

        public static void AddLog(string logStr)
        {
            if (onAddLog != null)
                onAddLog(logStr);
        }
        public static void AddMigrLog(string logStr)
        {
            if (onAddMigrLog != null)
                onAddMigrLog(logStr);
        }
        public static void AddDbgMigrLog(string logStr)
        {
            if (onAddDbgMigrLog != null)
                onAddDbgMigrLog(logStr);
        }
        #endregion
    }
}
