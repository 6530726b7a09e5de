/*
 * Where a mailing list account of the server takes its members from: the value of the list's
 * M_SendAllLists property, read by QuasazoMailSrvProvider.backupMailList.
 */
namespace Merakmailsrvprovider
{
	public enum QuasazoListSource
	{
		ListFile = 0,
		All = 1,
		Domain = 2,
		DomainAdmins = 3,
		Admins = 4,
		ODBC = 5
	}
}
