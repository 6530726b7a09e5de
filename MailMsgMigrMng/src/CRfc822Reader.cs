/*
 * Reads an RFC 822 message line by line, for sending it to a mail server, and gives its Subject
 * header and its text body.
 */
using System;
using System.IO;
using System.Text;

namespace MailMsgMigrMng
{
	public class CRfc822Reader
	{
		private CMailMessage m_message = null;
		private MemoryStream m_stream = null;

		public CMailMessage MailMessage
		{
			get { return m_message; }
			set { m_message = value; m_stream = null; }
		}

		/// <summary>
		/// Starts reading at the first byte of the message.
		/// </summary>
		public void BeginRead()
		{
			m_stream = new MemoryStream(m_message.AsRfc822, false);
		}

		/// <summary>
		/// The next line, null at the end. KeepLineEnd keeps the line's CR LF; DotStuffing doubles
		/// a leading dot (SMTP DATA); HeadersOnly ends the message at the blank line after the
		/// headers.
		/// </summary>
		public byte[] ReadByteLine(bool KeepLineEnd, bool DotStuffing, bool HeadersOnly)
		{
			if (m_stream.Position >= m_stream.Length)
				return null;
			MemoryStream line = new MemoryStream();
			int b;
			while ((b = m_stream.ReadByte()) >= 0)
			{
				line.WriteByte((byte)b);
				if (b == '\n')
					break;
			}
			byte[] data = line.ToArray();
			int len = data.Length;
			if (len > 0 && data[len - 1] == '\n') len--;
			if (len > 0 && data[len - 1] == '\r') len--;
			if (HeadersOnly && len == 0)
			{
				m_stream.Position = m_stream.Length;
				return null;
			}
			if (!KeepLineEnd)
				Array.Resize(ref data, len);
			if (DotStuffing && len > 0 && data[0] == '.')
			{
				byte[] stuffed = new byte[data.Length + 1];
				stuffed[0] = (byte)'.';
				Array.Copy(data, 0, stuffed, 1, data.Length);
				data = stuffed;
			}
			return data;
		}

		/// <summary>
		/// The Subject header, unfolded; null when there is none.
		/// </summary>
		public string Subject
		{
			get
			{
				string headers = text.Split(new string[] { "\r\n\r\n", "\n\n" }, 2, StringSplitOptions.None)[0];
				headers = headers.Replace("\r\n ", " ").Replace("\r\n\t", " ").Replace("\n ", " ").Replace("\n\t", " ");
				foreach (string header in headers.Split('\n'))
				{
					if (header.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase))
						return header.Substring("Subject:".Length).Trim();
				}
				return null;
			}
		}

		/// <summary>
		/// What follows the blank line after the headers.
		/// </summary>
		public string Body
		{
			get
			{
				string[] parts = text.Split(new string[] { "\r\n\r\n", "\n\n" }, 2, StringSplitOptions.None);
				return parts.Length > 1 ? parts[1] : string.Empty;
			}
		}

		private string text
		{
			get { return Encoding.Default.GetString(m_message.AsRfc822); }
		}
	}
}
