/*
 * Error of the secure remoting channel, such as an unknown cipher or an unexpected server answer.
 */
using System;
using System.Runtime.Serialization;

namespace ForeignMigratorCoreCommon.RemotingTransport
{
	[Serializable]
	public class SecureRemotingException : Exception
	{
		public SecureRemotingException(string message) : base(message) { }

		protected SecureRemotingException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
