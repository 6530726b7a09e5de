/*
 * Backup filter that a quick info parameters element may request.
 */
namespace ForeignMigratorCore
{
	public enum QuickInfoBackupFilter
	{
		None = 0,
		OnlyMail = 1,
		OnlyHosting = 2,
	}	
}
