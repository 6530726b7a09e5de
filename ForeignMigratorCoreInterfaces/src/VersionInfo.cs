#region Библиотеки


#endregion

namespace ForeignMigratorCore
{
	/// <summary>
	/// Привязка версии и релиза продукта.
	/// </summary>
	public class VersionInfo
	{
		/// <summary>
		/// Параметры документации.
		/// </summary>
		public const string AssemblyCompany		= "Example Vendor, Inc.";
		public const string AssemblyCopyright	= "Copyright © Example Vendor 2008";
		public const string AssemblyProduct		= "Zalnotor for Windows";
		public const string AssemblyVersion		= "1.14.*";
	}
}
