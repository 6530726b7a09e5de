/*
 * Provides static helpers around a TextWriter that callers own and pass by reference. Init and
 * Close manage the writer's lifetime, while the Add methods send messages to the central Logger
 * and use the writer only to record a message whose formatting failed.
 */
using System;
using System.IO;
using ForeignMigratorCore.Logger;

namespace ForeignMigratorCore
{
    class LogEngine
    {
        /// <summary>
        /// Any previous writer is closed first. MemoryLog gives an in-memory StringWriter,
        /// CreateLog creates or truncates the file and AppendToLog appends to it, both after
        /// creating the parent folder if needed; for any other log type the reference is not
        /// reassigned.
        /// </summary>
        public static void Init(ref TextWriter textWriter, string path, MigrLogType logType)
        {
            if (textWriter != null)
                textWriter.Close();

            switch (logType)
            {
                case MigrLogType.MemoryLog:
                    textWriter = new StringWriter();
                    break;

                case MigrLogType.CreateLog:
                case MigrLogType.AppendToLog:
                    string dir = Path.GetDirectoryName(path);
                    if (dir != String.Empty && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    textWriter = logType == MigrLogType.AppendToLog ? File.AppendText(path) : File.CreateText(path);
                    break;
            }
        }

        /// <summary>
        /// Nulls the caller's reference so a second Close does nothing.
        /// </summary>
        public static void Close(ref TextWriter textWriter)
        {
            if (textWriter != null)
            {
                textWriter.Close();
                textWriter = null;
            }
        }

        /// <summary>
        /// Returns an empty string whatever the writer holds.
        /// </summary>
        public static string ExtractText(TextWriter textWriter)
        {
            return String.Empty;
        }

        /// <summary>
        /// The writer argument is not used; the message goes to Logger.Log with empty details.
        /// </summary>
        public static void Add(ForeignMigratorCore.Logger.LogLevel logLevel, TextWriter textWriter, string logMsg)
        {
            ForeignMigratorCore.Logger.Logger.Log(logLevel, logMsg, String.Empty);
        }

        /// <summary>
        /// If formatting throws ArgumentNullException or FormatException, nothing reaches the
        /// Logger; instead a diagnostic block with the raw message and each argument goes to
        /// textWriter, or nowhere while it is null. Both cases write the same error text.
        /// </summary>
        public static void Add(ForeignMigratorCore.Logger.LogLevel logLevel, TextWriter textWriter, string logMsg, params object[] args)
        {
            try
            {
                LogEngine.Add(logLevel, textWriter, String.Format(logMsg, args));
            }
            catch (ArgumentNullException)
            {
                writeInternalError(textWriter, logMsg, args, "Format or args is a null reference.");
            }
            catch (FormatException)
            {
                writeInternalError(textWriter, logMsg, args, "Format or args is a null reference.");
            }
        }

        public static void AddSeparationLine1(ForeignMigratorCore.Logger.LogLevel logLevel, TextWriter textWriter)
        {
            LogEngine.Add(logLevel, textWriter, "--------------------------------------------------");
        }

        public static void AddSeparationLine2(ForeignMigratorCore.Logger.LogLevel logLevel, TextWriter textWriter)
        {
            LogEngine.Add(logLevel, textWriter, "==================================================");
        }

        private static void writeInternalError(TextWriter textWriter, string logMsg, object[] args, string errMsg)
        {
            if (textWriter == null)
                return;
            textWriter.WriteLine("-----------------------------------------------------------");
            textWriter.WriteLine(String.Format("Log Error \"{0}\": ", errMsg));
            textWriter.WriteLine("Message: ");
            textWriter.WriteLine(logMsg);
            textWriter.WriteLine("Args: ");

            // Null arguments print as <NullReference>; a null array prints only the headers.
            if (args != null)
                foreach (object obj in args) 
                    textWriter.WriteLine(obj == null ? "<NullReference>" : obj.ToString());

            textWriter.WriteLine("===========================================================");
        }
    }
 }
