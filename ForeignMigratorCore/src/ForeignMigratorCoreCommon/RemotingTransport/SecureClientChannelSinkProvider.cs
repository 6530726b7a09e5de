/*
 * Builds client-side secure remoting sinks. Each provider holds one migration session id, one
 * session id generated when the provider is created, and one SharedKeyStorage. Every sink it
 * creates, for any URL, therefore presents the same ids and shares the same key store. The storage
 * keeps the first key and IV it receives and copies them into algorithm instances passed to it
 * later.
 */
using System;
using System.Runtime.Remoting.Channels;
using System.Security.Cryptography;
using System.Threading;

namespace ForeignMigratorCoreCommon.RemotingTransport
{
	public sealed class SecureClientChannelSinkProvider : IClientChannelSinkProvider
	{
		public SecureClientChannelSinkProvider(Guid migrationSessionId)
		{
			m_migrationSessionId = migrationSessionId;
		}

		private readonly Guid m_migrationSessionId;
		/// <summary>
		/// Created once per provider, so reconnecting through the same provider reuses this session
		/// id.
		/// </summary>
		private readonly Guid m_sessionId = Guid.NewGuid();

		internal class SharedKeyStorage
		{
			private const string c_algorithm = "rijndael";
			private object m_lockObject;

			private volatile byte[] m_key;
			private volatile byte[] m_iv;

			public string Algorithm
			{
				get { return c_algorithm; }
			}

			public bool IsSettingsStored
			{
				get
				{
					bool stored;
					lock (SyncRoot)
						stored = ((m_key != null) && (m_iv != null));
					return stored;
				}
			}

			public object SyncRoot
			{
				get
				{
					if (m_lockObject == null)
					{
						// CompareExchange installs the new object only while the field is still
						// null, so concurrent first callers all end up locking the same object.
						Interlocked.CompareExchange(ref m_lockObject, new object(), null);
					}
					return m_lockObject;
				}
			}

			public void StoreAlgorithmSettings(SymmetricAlgorithm symAlg)
			{
				lock (SyncRoot)
				{
					// The first stored key and IV win, and later calls leave them unchanged.
					if (IsSettingsStored)
						return;

					m_iv = symAlg.IV;
					m_key = symAlg.Key;
				}
			}

			public void RestoreAlgorithmSettings(SymmetricAlgorithm symAlg)
			{
				lock (SyncRoot)
				{
					// Until something has been stored this call does nothing, and the algorithm
					// keeps its own key and IV.
					if (!IsSettingsStored)
						return;

					symAlg.IV = m_iv;
					symAlg.Key = m_key;
				}
			}
		}

		private IClientChannelSinkProvider m_nextProvider;
		private SharedKeyStorage m_keyStorage = new SharedKeyStorage();

		public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
		{
			IClientChannelSink nextSink = null;
			if (m_nextProvider != null)
			{
				nextSink = m_nextProvider.CreateSink(channel, url, remoteChannelData);
			}
			return new SecureClientChannelSink(nextSink, m_migrationSessionId, m_sessionId, m_keyStorage, true, SecurityLevel.RequestSecure);
		}

		public IClientChannelSinkProvider Next
		{
			get { return m_nextProvider; }
			set { m_nextProvider = value; }
		}
	}
}
