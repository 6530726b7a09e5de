namespace ForeignMigratorCore
{
	/// <summary>
	/// Конфиги мигратора почты
	/// </summary>
	public class MailMigratorConfigs
	{
		/// <summary>
		/// ID платформы мигратора почты
		/// </summary>
		public const string MailMigratorPlatformID = "{10FB3A3D-BBCC-4270-9B67-28024D279180}";
	}
}
