using System.Text.RegularExpressions;

namespace Legacy
{
	public static class NameRules
	{
		private static readonly Regex m_label = new Regex("^[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?$");

		/// <summary>
		/// True for a DNS domain name: dot-separated labels of 1 to 63 letters, digits and inner
		/// hyphens, 255 characters at most.
		/// </summary>
		public static bool IsCorrectDomainName(string DomainName)
		{
			if (DomainName == null || DomainName.Length == 0 || DomainName.Length > 255)
				return false;
			foreach (string label in DomainName.Split('.'))
			{
				if (label.Length > 63 || !m_label.IsMatch(label))
					return false;
			}
			return true;
		}
	}
}
