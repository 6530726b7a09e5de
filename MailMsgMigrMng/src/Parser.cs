namespace MailMsgMigrMng
{
	public class Parser
	{
		/// <summary>
		/// A string in double quotes without them, with \" and \\ unescaped; any other string as
		/// it is.
		/// </summary>
		public static string UnQuoteString(string Value)
		{
			if (Value == null || Value.Length < 2 || Value[0] != '"' || Value[Value.Length - 1] != '"')
				return Value;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			for (int i = 1; i < Value.Length - 1; i++)
			{
				if (Value[i] == '\\' && i < Value.Length - 2)
					i++;
				sb.Append(Value[i]);
			}
			return sb.ToString();
		}
	}
}
