/*
 * Carries the exception of an error event, and handlers can set Canceled so that the code raising
 * the event can read it afterwards.
 */
using System;

namespace ForeignMigratorCore.Logger
{
	[Serializable]
	public class ErrorEventArgs : EventArgs
	{
		private Exception m_error;
		private bool m_canceled;

		public Exception Error
		{
			get { return m_error; }
		}
		public bool Canceled
		{
			get { return m_canceled; }
			set { m_canceled = value; }
		}

		public ErrorEventArgs(Exception error)
		{
			m_error = error;
		}
	}
}
