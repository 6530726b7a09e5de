/*
 * Encrypts remoting requests and decrypts their replies with a symmetric key agreed once per key
 * storage. ProcessMessage first calls GetSharedKey, which either restores the stored key settings
 * or runs a key exchange through the next sink. It then tags the headers with the transaction and
 * session ids and sends the encrypted stream. It checks the reply's transaction before decrypting
 * it. Only the synchronous path is supported.
 */
using System;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;

namespace ForeignMigratorCoreCommon.RemotingTransport
{
	// The client side of the exchange that SecureServerChannelSink answers: it sends its RSA public key,
	// stores the shared key that comes back and sends each message encrypted with it.
	internal sealed class SecureClientChannelSink : BaseChannelSinkWithProperties, IClientChannelSink
	{
		private readonly IClientChannelSink m_nextSink;
		private readonly Guid m_migrationSessionId;
		private readonly Guid m_sessionId;
		/// <summary>
		/// The SyncRoot of the key storage serializes the first exchange, so concurrent calls on
		/// one storage ask the server for a key at most once.
		/// </summary>
		private readonly SecureClientChannelSinkProvider.SharedKeyStorage m_keyStorage;
		/// <summary>
		/// True picks OAEP padding and false picks PKCS#1 v1.5 for RSA decryption; the flag is also
		/// sent to the server so both sides pad the same way.
		/// </summary>
		private readonly bool m_oaep;

		public SecureClientChannelSink(IClientChannelSink nextSink, Guid migrationSessionId, Guid sessionId,
			SecureClientChannelSinkProvider.SharedKeyStorage keyStorage, bool oaep, SecurityLevel securityLevel)
		{
			m_nextSink = nextSink;
			m_migrationSessionId = migrationSessionId;
			m_sessionId = sessionId;
			m_keyStorage = keyStorage;
			m_oaep = oaep;
		}

		public IClientChannelSink NextChannelSink { get { return m_nextSink; } }

		public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream,
			out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			SymmetricAlgorithm symAlg = GetSharedKey(msg);

			SetSessionHeaders(requestHeaders, SecureTransaction.SendingEncryptedMessage);
			Stream encrypted = CryptoHelper.GetEncryptedStream(requestStream, symAlg);
			m_nextSink.ProcessMessage(msg, requestHeaders, encrypted, out responseHeaders, out responseStream);

			SecureTransaction answer = GetTransaction(responseHeaders);
			// Any other answer is refused before decryption, including a reply without headers,
			// which reads as Uninitialized.
			if (answer != SecureTransaction.SendingEncryptedMessage)
				throw new SecureRemotingException("Invalid answer from server: " + answer + ".");

			Stream received = responseStream;
			// The decrypted copy is a new memory stream, so the received stream can be closed at
			// once.
			responseStream = CryptoHelper.GetDecryptedStream(received, symAlg);
			received.Close();
		}

		private SymmetricAlgorithm GetSharedKey(IMessage msg)
		{
			// A fresh algorithm object is made on every call; only its key and IV are shared,
			// through the storage.
			SymmetricAlgorithm symAlg = CryptoHelper.GetNewSymmetricProvider(m_keyStorage.Algorithm);
			lock (m_keyStorage.SyncRoot)
			{
				if (m_keyStorage.IsSettingsStored)
				{
					m_keyStorage.RestoreAlgorithmSettings(symAlg);
					return symAlg;
				}

				// Each exchange uses a new RSA key pair, and only its public half is sent, through
				// ToXmlString(false).
				using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
				{
					TransportHeaders headers = new TransportHeaders();
					SetSessionHeaders(headers, SecureTransaction.SendingPublicKey);
					headers[CommonHeaders.PublicKey] = rsa.ToXmlString(false);
					headers[CommonHeaders.Algorithm] = m_keyStorage.Algorithm;
					headers[CommonHeaders.Oaep] = m_oaep.ToString();

					ITransportHeaders responseHeaders;
					Stream responseStream;
					// The handshake reuses the message with an empty body; the server's answer
					// carries its key material in headers only, so any body is closed unread.
					m_nextSink.ProcessMessage(msg, headers, new MemoryStream(), out responseHeaders, out responseStream);
					if (responseStream != null)
						responseStream.Close();
					if (GetTransaction(responseHeaders) != SecureTransaction.SendingSharedKey)
						throw new SecureRemotingException("The server sent no shared key.");

					// Key and IV come back encrypted with our public key and base64-encoded, and
					// are decrypted with the same padding flag.
					symAlg.Key = rsa.Decrypt(Convert.FromBase64String((string)responseHeaders[CommonHeaders.SharedKey]), m_oaep);
					symAlg.IV = rsa.Decrypt(Convert.FromBase64String((string)responseHeaders[CommonHeaders.SharedIV]), m_oaep);
				}
				// The settings are stored only after both Key and IV are set; if the exchange
				// throws, nothing is stored and the next call tries again.
				m_keyStorage.StoreAlgorithmSettings(symAlg);
			}
			return symAlg;
		}

		private void SetSessionHeaders(ITransportHeaders headers, SecureTransaction transaction)
		{
			headers[CommonHeaders.Transaction] = ((int)transaction).ToString();
			headers[CommonHeaders.Id] = m_sessionId.ToString();
			headers[CommonHeaders.MigrationId] = m_migrationSessionId.ToString();
		}

		private static SecureTransaction GetTransaction(ITransportHeaders headers)
		{
			string value = headers == null ? null : (string)headers[CommonHeaders.Transaction];
			// A missing or empty header gives Uninitialized; otherwise the integer text is
			// narrowed to byte and cast, so "3" gives value 3. Text that is not a number throws.
			return String.IsNullOrEmpty(value) ? SecureTransaction.Uninitialized : (SecureTransaction)(byte)Convert.ToInt32(value);
		}

		public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
		{
			throw new NotSupportedException();
		}

		public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
		{
			throw new NotSupportedException();
		}

		public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
		{
			return null;
		}
	}
}
