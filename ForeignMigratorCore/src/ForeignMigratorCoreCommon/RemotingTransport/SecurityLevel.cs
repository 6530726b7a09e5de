/*
 * Security level of the secure channel; RequestSecure is its only value.
 */
namespace ForeignMigratorCoreCommon.RemotingTransport
{
	internal enum SecurityLevel
	{
		RequestSecure
	}
}
