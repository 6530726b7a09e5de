/*
 * Byte-sized stages of an exchange, from sending public and shared keys to encrypted or plain
 * messages and results.
 */
namespace ForeignMigratorCoreCommon.RemotingTransport
{
	internal enum SecureTransaction : byte
	{
		Uninitialized = 0,
		SendingPublicKey = 1,
		SendingSharedKey = 2,
		SendingEncryptedMessage = 3,
		SendingEncryptedResult = 4,
		SendingUnsecureMessage = 5,
		SendingUnsecureResult = 6,
		UnknownIdentifier = 7
	}

}
