/*
 * Constant header names, each prefixed sc_, that carry the session ids, transaction type, key
 * material, cipher algorithm and OAEP setting.
 */
namespace ForeignMigratorCoreCommon.RemotingTransport
{
	internal static class CommonHeaders
	{
		public const string Id = "sc_SessionId";
		public const string MigrationId = "sc_MigrationSessionId";
		public const string Transaction = "sc_TransactionType";
		public const string PublicKey = "sc_PublicKey";
		public const string SharedKey = "sc_SharedKey";
		public const string SharedIV = "sc_SharedIV";
		public const string Algorithm = "sc_Algorithm";
		public const string Oaep = "sc_Oaep";
	}
}
