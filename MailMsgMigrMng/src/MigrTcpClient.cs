/*
 * Line-oriented TCP client of the mail providers. Every Connect opens a new socket, so one client
 * serves several sessions one after another. Reads are buffered; a read that waits longer than
 * Timeout milliseconds (0: no limit) throws MailSrvProviderTimeOutException. With logginOn the
 * lines sent and received go to the debug log.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace MailMsgMigrMng
{
	public class MigrTcpClient
	{
		public int Timeout = 0;
		public bool logginOn = false;

		private TcpClient m_client = null;
		private NetworkStream m_stream = null;
		private byte[] m_buffer = new byte[8192];
		private int m_bufferPos = 0;
		private int m_bufferLen = 0;

		public void Connect(string Host, int Port)
		{
			Close();
			m_client = new TcpClient();
			m_client.Connect(Host, Port);
			m_stream = m_client.GetStream();
			m_stream.ReadTimeout = Timeout > 0 ? Timeout : System.Threading.Timeout.Infinite;
			m_stream.WriteTimeout = m_stream.ReadTimeout;
		}

		public void Close()
		{
			if (m_client != null)
				m_client.Close();
			m_client = null;
			m_stream = null;
			m_bufferPos = m_bufferLen = 0;
		}

		public bool Connected
		{
			get { return m_client != null && m_client.Connected; }
		}

		public void SendLine(string Data)
		{
			if (logginOn)
				MailLogger.Debug("C: " + Data);
			SendBytes(Encoding.ASCII.GetBytes(Data + "\r\n"));
		}

		public void SendBytes(byte[] Data)
		{
			try
			{
				m_stream.Write(Data, 0, Data.Length);
			}
			catch (IOException e)
			{
				throw new MailSrvProviderConnectException(Translator.Format(Translator.ERR_TCP_WRITE_DATA, e.Message));
			}
		}

		/// <summary>
		/// The next line without its line end.
		/// </summary>
		public string ReadLine()
		{
			string line = Encoding.ASCII.GetString(ReadByteLine(true));
			if (logginOn)
				MailLogger.Debug("S: " + line);
			return line;
		}

		/// <summary>
		/// The next line up to and including LF; with SkipCLRF the CR LF at its end is left out.
		/// </summary>
		public byte[] ReadByteLine(bool SkipCLRF)
		{
			MemoryStream line = new MemoryStream();
			while (true)
			{
				if (m_bufferPos == m_bufferLen)
					fillBuffer();
				byte b = m_buffer[m_bufferPos++];
				line.WriteByte(b);
				if (b == (byte)'\n')
					break;
			}
			byte[] result = line.ToArray();
			if (SkipCLRF)
			{
				int len = result.Length;
				if (len > 0 && result[len - 1] == (byte)'\n') len--;
				if (len > 0 && result[len - 1] == (byte)'\r') len--;
				Array.Resize(ref result, len);
			}
			return result;
		}

		/// <summary>
		/// Drops what the server has sent and was not read yet.
		/// </summary>
		public void EmptyReciveBuffer()
		{
			m_bufferPos = m_bufferLen = 0;
			while (m_stream.DataAvailable)
				m_stream.Read(m_buffer, 0, m_buffer.Length);
		}

		public bool GetDataAvailable()
		{
			return m_bufferPos < m_bufferLen || m_stream.DataAvailable;
		}

		private void fillBuffer()
		{
			try
			{
				m_bufferPos = 0;
				m_bufferLen = m_stream.Read(m_buffer, 0, m_buffer.Length);
			}
			catch (IOException e)
			{
				m_bufferLen = 0;
				SocketException se = e.InnerException as SocketException;
				if (se != null && (se.SocketErrorCode == SocketError.TimedOut || se.SocketErrorCode == SocketError.WouldBlock))
					throw new MailSrvProviderTimeOutException(Translator.GetString(Translator.ERR_READ_TIMEOUT));
				throw new MailSrvProviderConnectException(Translator.Format(Translator.ERR_TCP_READ_DATA, e.Message));
			}
			if (m_bufferLen == 0)
				throw new MailSrvProviderConnectException(Translator.Format(Translator.ERR_TCP_READ_DATA, "connection closed"));
		}
	}
}
