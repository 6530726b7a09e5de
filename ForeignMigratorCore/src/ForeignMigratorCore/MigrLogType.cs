/*
 * Three ways a migration log can be kept: in memory, appended to an existing log, or created new.
 */
namespace ForeignMigratorCore
{
	public enum MigrLogType
	{
		MemoryLog,
		AppendToLog,
		CreateLog
	}
}
