/*
 * Wraps one line-oriented TCP connection to a mail server for provider subclasses. Address, port,
 * timeout and the logging flag live as named string parameters behind typed properties. When
 * settings change, any open connection is dropped, and a background thread may open a separate
 * short-lived connection, read the greeting line and let the subclass judge it. Installed and
 * Version wait for that thread before answering. Connect, CheckConnected and the send and read
 * helpers all share one client field that stays open between calls until Disconnect closes it.
 */
using System;
using ForeignMigratorCore;
using MailMsgMigrMng;
using System.Threading;
using TCPmailsrvprovider;
namespace TCPmailsrvprovider
{
	public abstract class TCPMailSrvProvider:MailSrvProvider
	{
		/// <summary>
		/// Written by the probe thread, so readers go through WaitTryConnect first to see its final
		/// value.
		/// </summary>
		private bool m_installed=false;
		private System.Threading.Thread m_waitThread=null;
		protected string m_VersionString=null;
		
		protected abstract bool GetInstalled(string ServerAnswer);
		public TCPMailSrvProvider(MailSrvProviderFlags MailSrvProviderFlags,string ServerName,ushort ServerPort)  :base(MailSrvProviderFlags)
		{
			BeginUpdate();
			this.ServerName=ServerName;
			this.ServerPort=ServerPort;
			TimeOut=60;
			LogginOn=false;
			changed();
			EndUpdate();
		}
		private void tryConnectproc()
		{
			try
			{
				MigrTcpClient tcpClient=null;
				try
				{
					tcpClient=new MigrTcpClient();
					// The probe uses its own client, so it never touches the shared m_tcpClient
					// used for protocol work.
					tcpClient.Timeout=0;
					tcpClient.Connect(ServerName,ServerPort);
					m_installed=GetInstalled(tcpClient.ReadLine());
				}
				finally
				{
					if (tcpClient!=null)
						tcpClient.Close();
				}
			}
			catch (Exception e)
			{
				// Any failure leaves m_installed at its previous value and is only logged at debug
				// level, such as a refused connection or the subclass throwing on the greeting.
				MailLogger.Debug("TCPMailSrvProvider::TryConnectproc",e.Message);
			}
		}
		protected void TryConnect()
		{
			// Each call starts a new thread and overwrites the field, so WaitTryConnect joins only
			// the latest probe.
			m_waitThread=new Thread(new ThreadStart(tryConnectproc));
			m_waitThread.Start();
		}
		protected void WaitTryConnect()
		{
			if (m_waitThread!=null)
				m_waitThread.Join();
		}
		public override bool Installed
		{
			get
			{
				WaitTryConnect();
				return m_installed;
			}
		}
		public override string Version 
		{
			get
			{
				WaitTryConnect();
				if (m_VersionString!=null)
					return m_VersionString;
				else
					return IdString;
			}
		}
		public override string DisplayName 
		{
			get
			{
				return ServerName+":"+ServerPort;
			}
		}
		public override int Priotity
		{
			get
			{
				return 1;
			}
		}
		public string ServerName
		{
			get
			{
				return GetParameterValue("Address");
			}
			set
			{
				SetParameterValue("Address",value);
			}
		}
		public UInt16 ServerPort
		{
			get
			{
				// Parse throws if the stored Port text is not a whole number from 0 to 65535.
				return UInt16.Parse(GetParameterValue("Port"));
			}
			set
			{
				SetParameterValue("Port",value.ToString());
			}
		}
		public int TimeOut
		{
			get
			{
				// The value is stored in seconds and returned in milliseconds, so the
				// constructor's 60 comes back as 60000, which DoConnect hands to the client.
				return Int32.Parse(GetParameterValue("Timeout"))*1000;
			}
			set
			{
				// Values at or below 10 are raised to 10, so 5 is stored as 10.
				if (value<=10) value=10;
				SetParameterValue("Timeout",value.ToString());
			}
		}
		public bool LogginOn
		{
			get
			{
				return Boolean.Parse(GetParameterValue("ProtocolLog"));
			}
			set
			{
				SetParameterValue("ProtocolLog",value.ToString());
			}
		}

		#region Migrating TCP Methods
		protected override void doSettingsChanged()
		{
			Disconnect();
			// A port of 0 skips the probe, so Installed then returns the last known result.
			if (ServerPort>0)
				TryConnect();
		}
		public override void CloseObjects()
		{
			Disconnect();
		}
		/// <summary>
		/// One client per provider. Disconnect closes it but never replaces it, so later Connect
		/// calls reuse the same object.
		/// </summary>
		private MigrTcpClient m_tcpClient=new MigrTcpClient();
		protected void Disconnect()
		{
			if (Connected)
				DoDisconnect();
		}
		protected virtual void DoDisconnect()
		{
			LogDisconnect();
			m_tcpClient.Close();
		}
		protected bool Connected
		{
			get
			{
				return ((m_tcpClient!=null)&&(m_tcpClient.Connected));
			}
		}
		protected virtual void DoConnect()
		{
			LogConnectStarted();
			m_tcpClient.Timeout=TimeOut;
			m_tcpClient.logginOn=LogginOn;
			m_tcpClient.Connect(ServerName,ServerPort);
			LogConnectFinished();
		}
		protected void Connect()
		{
			if (Connected) return;
			try
			{
				DoConnect();
			}
			catch(Exception e)
			{
				// Connection errors are logged and swallowed, so callers learn of failure only
				// through Connected, as CheckConnected does.
				MailLogger.Error("TCPMailClient::Connect",e);
			}
		}
		/// <summary>
		/// With Restore true, a missing connection is reopened once. If Restore is false or
		/// reopening fails, this logs and throws MailSrvProviderConnectException.
		/// </summary>
		protected void CheckConnected(bool Restore)
		{
			if (!Connected)
			{
				if (Restore)
					Connect();
			}
			if (!Connected)
			{				
				LogConneciotnFailed();
				throw new MailSrvProviderConnectException("TCPMailClient::CheckConnected");
			}
		}
		protected void SendLine(string Data)
		{
			m_tcpClient.SendLine(Data);
		}
		protected void SendBytes(byte[] data)
		{
			m_tcpClient.SendBytes(data);
		}
		protected string ReadLine()
		{
			return m_tcpClient.ReadLine();
		}
		protected void EmptyReciveBuffer()
		{
			m_tcpClient.EmptyReciveBuffer();
		}
		protected byte [] ReadByteLine(bool SkipCLRF)
		{
			return m_tcpClient.ReadByteLine(SkipCLRF);
		}
		protected bool GetDataAvailable()
		{
			return m_tcpClient.GetDataAvailable();
		}
		#endregion
	}
}
