/*
 * Builds a symmetric cipher from an algorithm name and runs a whole stream through its encryptor
 * or decryptor. The result comes back as a new in-memory stream, rewound to its start.
 */
using System.IO;
using System.Security.Cryptography;

namespace ForeignMigratorCoreCommon.RemotingTransport
{
	internal static class CryptoHelper
	{
		public static SymmetricAlgorithm GetNewSymmetricProvider(string algorithm)
		{
			// Create returns null for a name it does not know; that case becomes a
			// SecureRemotingException here.
			SymmetricAlgorithm symAlg = SymmetricAlgorithm.Create(algorithm);
			if (symAlg == null)
				throw new SecureRemotingException("Unknown cipher algorithm: " + algorithm + ".");
			return symAlg;
		}

		public static Stream GetEncryptedStream(Stream inStream, SymmetricAlgorithm symAlg)
		{
			return Transform(inStream, symAlg.CreateEncryptor());
		}

		public static Stream GetDecryptedStream(Stream inStream, SymmetricAlgorithm symAlg)
		{
			return Transform(inStream, symAlg.CreateDecryptor());
		}

		private static Stream Transform(Stream inStream, ICryptoTransform transform)
		{
			MemoryStream outStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(outStream, transform, CryptoStreamMode.Write);
			// A null input is treated as an empty one.
			if (inStream != null)
				inStream.CopyTo(cryptoStream);
			// Writes the final padded block; without this call the output would lack its last
			// block.
			cryptoStream.FlushFinalBlock();
			// Rewound so that the reader starts at the first byte.
			outStream.Position = 0;
			return outStream;
		}
	}
}
