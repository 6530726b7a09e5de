/*
 * Server half of an encrypted remoting channel. ProcessMessage reads the sc_ headers and then
 * picks an action by transaction type. It can run the key exchange, in which MakeSharedKey creates
 * a symmetric algorithm for the session and returns its key and IV encrypted with the client's RSA
 * public key. It can decrypt a request and encrypt its response with that session's algorithm,
 * pass an unsecured message on, or refuse the request. Both dictionaries are shared across
 * requests and guarded by m_sessionsLock. An encrypted message from a session that has not done
 * the key exchange gets an UnknownIdentifier reply.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;

namespace ForeignMigratorCoreCommon.RemotingTransport
{
	internal sealed class SecureServerChannelSink : BaseChannelSinkWithProperties, IServerChannelSink
	{
		private readonly IServerChannelSink m_nextSink;
		private readonly object m_sessionsLock = new object();

		/// <summary>
		/// Maps each client session id to its symmetric algorithm. MakeSharedKey adds or replaces
		/// entries, and no code here removes them.
		/// </summary>
		private readonly Dictionary<Guid, SymmetricAlgorithm> m_sessions =
			new Dictionary<Guid, SymmetricAlgorithm>();
		/// <summary>
		/// Groups session ids under their migration session id, with no duplicates in a list;
		/// ProcessEncryptedMessage checks only that the migration session key exists.
		/// </summary>
		private readonly Dictionary<Guid, List<Guid>> m_migrationSessions =
			new Dictionary<Guid, List<Guid>>();

		/// <summary>
		/// When true, both unsecured and uninitialized requests throw SecureRemotingException.
		/// </summary>
		private readonly bool m_requireSecurity;

		public SecureServerChannelSink(IServerChannelSink nextSink, bool requireSecurity)
		{
			m_requireSecurity = requireSecurity;
			m_nextSink = nextSink;
		}

		#region IServerChannelSink Members

		public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
		{
			// Only synchronous processing is handled here.
			throw new NotSupportedException();
		}

		public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
		{
			return null;
		}

		public IServerChannelSink NextChannelSink { get { return m_nextSink; } }

		public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack,
			IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream,
			out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			// A missing or empty header gives Guid.Empty, while a malformed value makes the Guid
			// constructor throw FormatException.
			string encKeyOfRequest = (string)requestHeaders["sc_SessionId"];

			Guid currentSessionKey = String.IsNullOrEmpty(encKeyOfRequest) ? Guid.Empty : new Guid(encKeyOfRequest);

			string migrationSessionKey = (string)requestHeaders["sc_MigrationSessionId"];
			Guid migrationSessionId = String.IsNullOrEmpty(migrationSessionKey) ? Guid.Empty : new Guid(migrationSessionKey);

			// The header is parsed as an int and narrowed to a byte without overflow checks, so
			// 257 becomes 1. A missing header gives 0, because Convert.ToInt32 returns 0 for a
			// null string.
			SecureTransaction transactType = (SecureTransaction)(byte)Convert.ToInt32((string)requestHeaders["sc_TransactionType"]);

			// The sink is pushed before dispatch and popped after it on every path that returns
			// normally.
			sinkStack.Push(this, null);

			ServerProcessing serverProcess;

			switch (transactType)
			{
				case SecureTransaction.SendingPublicKey:
					serverProcess = MakeSharedKey(migrationSessionId, currentSessionKey, requestHeaders, out responseMsg, out responseHeaders, out responseStream);
					break;
				case SecureTransaction.SendingEncryptedMessage:
					// A Guid.Empty or unregistered session gets an empty UnknownIdentifier reply
					// instead of an exception.
					if (PreviousTransactionWithClient(currentSessionKey))
					{
						serverProcess = ProcessEncryptedMessage(migrationSessionId, currentSessionKey, sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
					}
					else
					{
						serverProcess = SendEmptyToClient(SecureTransaction.UnknownIdentifier, out responseMsg, out responseHeaders, out responseStream);
					}
					break;

				case SecureTransaction.SendingUnsecureMessage:
					if (m_requireSecurity)
					{
						throw new SecureRemotingException("Server requires a secure connection for this client");
					}
					serverProcess = ProcessUnsecureMessage(migrationSessionId, currentSessionKey, sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
					break;
				case SecureTransaction.Uninitialized:
					if (!m_requireSecurity)
					{
						serverProcess = m_nextSink.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
					}
					else
					{
						throw new SecureRemotingException("Server requires a secure connection for this client");
					}
					break;
				default:
					throw new SecureRemotingException("Invalid request from client: " + transactType + ".");
			}

			sinkStack.Pop(this);
			return serverProcess;
		}

		#endregion

		private ServerProcessing ProcessUnsecureMessage(
			Guid migrationSessionId,
			Guid sessionId,
			IServerChannelSinkStack sinkStack, IMessage requestMsg,
			ITransportHeaders requestHeaders, Stream requestStream,
			out IMessage responseMsg, out ITransportHeaders responseHeaders,
			out Stream responseStream)
		{
			ServerProcessing serverProcess = m_nextSink.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);

			responseHeaders["sc_TransactionType"] = ((int)SecureTransaction.SendingUnsecureMessage).ToString();

			return serverProcess;
		}

		public ServerProcessing ProcessEncryptedMessage(
			Guid migrationSessionsId,
			Guid sessionId,
			IServerChannelSinkStack sinkStack, IMessage requestMsg,
			ITransportHeaders requestHeaders, Stream requestStream,
			out IMessage responseMsg, out ITransportHeaders responseHeaders,
			out Stream responseStream)
		{
			SymmetricAlgorithm symAlg;

			lock (m_sessionsLock)
			{
				// Both the session and its migration session must already be registered by
				// MakeSharedKey.
				if (!m_sessions.ContainsKey(sessionId) || !m_migrationSessions.ContainsKey(migrationSessionsId))
				{
					throw new SecureRemotingException("No connection information about client.");
				}
				symAlg = m_sessions[sessionId];
			}

			Stream decryptedStream = CryptoHelper.GetDecryptedStream(requestStream, symAlg);
			// The original request stream is closed once decryption is set up, so the next sink
			// reads only decryptedStream.
			requestStream.Close();

			ServerProcessing serverProcess = m_nextSink.ProcessMessage(
				sinkStack, requestMsg, requestHeaders, decryptedStream,
				out responseMsg, out responseHeaders, out responseStream);

			// This writes into the headers the next sink returned, so that sink must not return
			// null headers.
			responseHeaders["sc_TransactionType"] = ((int)SecureTransaction.SendingEncryptedMessage).ToString();

			// The response body is replaced by a stream encrypted with the same session algorithm,
			// so both directions use one key.
			Stream encryptedStream = CryptoHelper.GetEncryptedStream(responseStream, symAlg);
			responseStream.Close();

			responseStream = encryptedStream;

			return serverProcess;
		}

		private bool PreviousTransactionWithClient(Guid sessionId)
		{
			bool known;
			lock (m_sessionsLock)
			{
				// Guid.Empty never counts as known, even if MakeSharedKey stored an entry under
				// it.
				known = !sessionId.Equals(Guid.Empty) && m_sessions.ContainsKey(sessionId);
			}
			return known;
		}

		private ServerProcessing MakeSharedKey(
			Guid migrationSessionId,
			Guid sessionId,
			ITransportHeaders requestHeaders, out IMessage responseMsg,
			out ITransportHeaders responseHeaders,
			out Stream responseStream)
		{
			string sAlgorithm = (string)requestHeaders["sc_Algorithm"];
			// Boolean.Parse throws on a missing header or on text other than true or false.
			bool oaep = Boolean.Parse((string)requestHeaders["sc_Oaep"]);

			SymmetricAlgorithm symAlgProvider = CryptoHelper.GetNewSymmetricProvider(sAlgorithm);

			// Save the shared key and Id of the client using the session Id.
			lock (m_sessionsLock)
			{
				// Assigning through the indexer replaces the earlier algorithm when a session
				// repeats the exchange.
				m_sessions[sessionId] = symAlgProvider;

				if (!m_migrationSessions.ContainsKey(migrationSessionId))
				{
					m_migrationSessions[migrationSessionId] = new List<Guid>();
				}
				if (!m_migrationSessions[migrationSessionId].Contains(sessionId))
				{
					m_migrationSessions[migrationSessionId].Add(sessionId);
				}
			}

			// Get the client's public key.
			RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
			string publicKey = (string)requestHeaders["sc_PublicKey"];

			// The session is registered before this check, so a request without a public key still
			// leaves an entry behind.
			if (publicKey == null || publicKey == String.Empty)
				throw new SecureRemotingException("No public key found with which to encrypt the shared key.");

			provider.FromXmlString(publicKey);

			// Key and IV are encrypted separately with the client's public key, using OAEP padding
			// when sc_Oaep is true and PKCS#1 v1.5 otherwise.
			byte[] encSymKey = provider.Encrypt(symAlgProvider.Key, oaep);
			byte[] encSymIV = provider.Encrypt(symAlgProvider.IV, oaep);

			responseHeaders = new TransportHeaders();

			responseHeaders["sc_TransactionType"] = ((int)SecureTransaction.SendingSharedKey).ToString();
			// Base64 lets the encrypted bytes travel as header text.
			responseHeaders["sc_SharedKey"] = Convert.ToBase64String(encSymKey);
			responseHeaders["sc_SharedIV"] = Convert.ToBase64String(encSymIV);

			// The reply is only headers with an empty body, and Complete marks the request as
			// fully handled here.
			responseMsg = null;
			responseStream = new MemoryStream();

			return ServerProcessing.Complete;
		}

		private ServerProcessing SendEmptyToClient(
			SecureTransaction transactType,
			out IMessage responseMsg,
			out ITransportHeaders responseHeaders,
			out Stream responseStream)
		{
			// Sends the same empty reply shape as the key exchange, carrying only the transaction
			// type.
			responseMsg = null;
			responseStream = new MemoryStream();

			responseHeaders = new TransportHeaders();
			responseHeaders["sc_TransactionType"] = ((int)transactType).ToString();

			return ServerProcessing.Complete;
		}
	}
}
