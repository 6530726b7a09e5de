/*
 * Managed copy of the Win32 NETRESOURCE layout: scope, type, display type and usage codes, plus
 * four strings.
 */
namespace ForeignMigratorCore
{
	internal struct NETRESOURCE
	{
		public uint dwScope;
		public uint dwType;
		public uint dwDisplayType;
		public uint dwUsage;
		public string lpLocalName;
		public string lpRemoteName;
		public string lpComment;
		public string lpProvider;
	}	
}
