namespace ForeignMigratorCore
{
	/// <summary>
	/// Конфиги мигратора баз данных
	/// </summary>
	public class DatabaseMigratorConfigs
	{
		/// <summary>
		/// ID платформы мигратора баз данных
		/// </summary>
		public const string DatabaseMigratorPlatformID = "{945DB96E-1E5D-4495-B717-23225A31483F}";
	}
}
