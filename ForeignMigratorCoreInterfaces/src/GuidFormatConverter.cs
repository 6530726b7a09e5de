using System;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Преобразование идентификатора платформы в формат XML.
	/// </summary>
	public class PlatformIDFormatConverter
	{
		/// <summary>
		/// Пытается привести идентификатор платформы к формату XML.
		/// </summary>
		/// <param name="platformID">Идентификатор платформы.</param>
		/// <param name="throwEx">Бросать исключение, если идентификатор не GUID.</param>
		/// <returns>Идентификатор в формате XML или исходная строка.</returns>
		public static string TryConvertToXMLFormat(string platformID, bool throwEx)
		{
			if (platformID == null || platformID == String.Empty)
				throw new ArgumentException("platformID");

			Guid guid;
			try
			{
				guid = new Guid(platformID);
			}
			catch (FormatException ex)
			{
				if (throwEx)
					throw new ArgumentException("platformID", ex);
				return platformID;
			}

			return GuidFormatConverter.ToXMLFormat(guid);
		}
	}

	/// <summary>
	/// Преобразование GUID в различные форматы.
	/// </summary>
	public class GuidFormatConverter
	{
		/// <summary>
		/// Приводит GUID к формату XML.
		/// </summary>
		/// <param name="guid">Строка с GUID.</param>
		public static string ToXMLFormat(string guid)
		{
			if (guid == null || guid == String.Empty)
				throw new ArgumentException("guid");

			Guid value;
			try
			{
				value = new Guid(guid);
			}
			catch (FormatException ex)
			{
				throw new ArgumentException("guid", ex);
			}

			return ToXMLFormat(value);
		}

		/// <summary>
		/// Приводит GUID к формату XML: в фигурных скобках, заглавными буквами,
		/// третья группа строчными.
		/// </summary>
		/// <param name="guid">GUID.</param>
		public static string ToXMLFormat(Guid guid)
		{
			String[] parts = guid.ToString("B").ToUpper().Split('-');
			parts[2] = parts[2].ToLower();
			return String.Join("-", parts);
		}

		/// <summary>
		/// Приводит GUID к формату базы данных.
		/// </summary>
		/// <param name="guid">Строка с GUID.</param>
		public static string ToDbFormat(string guid)
		{
			if (guid == null || guid == String.Empty)
				throw new ArgumentException("guid");

			Guid value;
			try
			{
				value = new Guid(guid);
			}
			catch (FormatException ex)
			{
				throw new ArgumentException("guid", ex);
			}

			return ToDbFormat(value);
		}

		/// <summary>
		/// Приводит GUID к формату базы данных.
		/// </summary>
		/// <param name="guid">GUID.</param>
		public static string ToDbFormat(Guid guid)
		{
			return guid.ToString("D");
		}
	}
}
