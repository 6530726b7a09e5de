using System.Threading;

namespace Legacy
{
	public static class WinAPI
	{
		/// <summary>
		/// A manual-reset event that other processes open under Name.
		/// </summary>
		public static ManualResetEvent CreateManualResetEvent(string Name, bool InitialState)
		{
			ManualResetEvent result = new ManualResetEvent(InitialState);
			result.SafeWaitHandle = new EventWaitHandle(InitialState, EventResetMode.ManualReset, Name).SafeWaitHandle;
			return result;
		}
	}
}
