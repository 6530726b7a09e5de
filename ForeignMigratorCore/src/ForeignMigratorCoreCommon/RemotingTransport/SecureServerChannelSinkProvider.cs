/*
 * Creates server secure sinks placed in front of the next provider's sink, always with
 * requireSecurity set to true, so unsecured and uninitialized requests throw. GetChannelData adds
 * no channel data.
 */
using System.Runtime.Remoting.Channels;

namespace ForeignMigratorCoreCommon.RemotingTransport
{
	public sealed class SecureServerChannelSinkProvider : IServerChannelSinkProvider
	{
		private IServerChannelSinkProvider m_nextProvider = null;

		public IServerChannelSink CreateSink(IChannelReceiver channel)
		{
			IServerChannelSink nextSink = null;
			if (m_nextProvider != null)
			{
				nextSink = m_nextProvider.CreateSink(channel);
			}
			return new SecureServerChannelSink(nextSink, true);
		}

		public void GetChannelData(IChannelDataStore channelData) { }

		public IServerChannelSinkProvider Next
		{
			get { return m_nextProvider; }
			set { m_nextProvider = value; }
		}
	}
}
