using System;

namespace ForeignMigratorCore.Logger
{
	/// <summary>
	/// Запись журнала.
	/// </summary>
	[Serializable]
	public class LogData
	{
		// fields
		private LogLevel m_level;
		private DateTime m_date;
		private string m_message;
		private string m_details;

		// properties
		/// <summary>
		/// Level of the record.
		/// </summary>
		public LogLevel Level
		{
			get { return m_level; }
		}

		/// <summary>
		/// Message.
		/// </summary>
		public string Message
		{
			get { return m_message; }
		}

		/// <summary>
		/// Detailed message.
		/// </summary>
		public string DetailMessage
		{
			get { return m_details; }
		}

		/// <summary>
		/// Date of the record.
		/// </summary>
		public DateTime Date
		{
			get { return m_date; }
		}

		// constructor
		/// <summary>
		/// Creates instance of <see cref="LogData"/>.
		/// </summary>
		/// <param name="level">Level.</param>
		/// <param name="message">Message.</param>
		/// <param name="details">Details.</param>
		/// <param name="date">Date.</param>
		public LogData(LogLevel level, string message, string details, DateTime date)
		{
			m_level = level;
			m_message = message;
			m_details = details;
			m_date = date;
		}

		/// <summary>
		/// Returns text presentation of the record.
		/// </summary>
		public override string ToString()
		{
			return String.Format("Date: {0}; Level: {1}; Message: {2}; Details: {3}",
				m_date.ToString("F"), m_level.ToString(), m_message, m_details);
		}
	}
}
