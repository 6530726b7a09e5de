using System;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Настройки для файловой системы с прямым доступом к файлам.
	/// </summary>
	[Serializable]
	public sealed class DirectAccessFileSystemSettings : FileSystemSettings
	{
		/// <summary>
		/// Возвращает класс с настройками для файловой системы с прямым доступом
		/// к файлам.
		/// </summary>
		/// <param name="dumpDesc">Информация о дампе.</param>
		public DirectAccessFileSystemSettings(DumpDescription dumpDesc)
			: base(RemoteFileSystemType.DirectAccess, dumpDesc)
		{
		}
	}
}
