/*
 * Static log front end that sends every entry to LogEngine with the shared m_textWriter and the
 * File log level. InitLog must run first so that LogEngine.Init can set the writer by ref, and
 * CloseLog releases it the same way.
 */
using System;
using System.IO;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Summary description for FileLog.
	/// </summary>

	public class FileLog
	{
		/// <summary>
		/// Kept apart from AdminFileLog's writer, so the two logs can be opened and closed on their
		/// own.
		/// </summary>
		protected static TextWriter m_textWriter;

		public FileLog()
		{
		}

		public static void InitLog(string path, MigrLogType logType)
		{
			LogEngine.Init(ref m_textWriter, path, logType);
		}

		public static void CloseLog()
		{
			LogEngine.Close(ref m_textWriter);
		}

		public static void AddRawLog(string logMsg)
		{
			LogEngine.Add(Logger.LogLevel.File, m_textWriter, logMsg);
		}

		public static void AddLog(string logMsg)
		{
			LogEngine.Add(Logger.LogLevel.File, m_textWriter, logMsg);
		}

		public static void AddFormattedEntry(string logMsg, params object[] args)
		{
			LogEngine.Add(Logger.LogLevel.File, m_textWriter, logMsg, args);
		}

		public static void AddSeparationLine1()
		{
			LogEngine.AddSeparationLine1(Logger.LogLevel.File, m_textWriter);
		}

		public static void AddSeparationLine2()
		{
			LogEngine.AddSeparationLine2(Logger.LogLevel.File, m_textWriter);
		}

		/// <summary>
		/// The obsolete attribute's error flag is true, so calling this method is a compile-time
		/// error.
		/// </summary>
		[Obsolete("Method always return String.Empty. Use MemoryLogWriter.SelectAll()", true)]
		public static string ExtractLogText()
		{
			return LogEngine.ExtractText(m_textWriter);
		}
	}
}
