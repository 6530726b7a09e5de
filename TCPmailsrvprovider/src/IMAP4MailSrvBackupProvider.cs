/*
 * Speaks IMAP4 for backup and restore. Each command gets a tag ABCD_n from a counter reset at
 * login, and replies are read up to the line starting with that tag, which must say OK. Backup
 * lists folders once, with the server delimiter replaced by a placeholder in stored names. For
 * each folder, the base loop selects it through DoGetMessagesCount and fetches every message by
 * sequence number. The UID, flags and size are parsed from the first reply line and the raw text
 * collected for the dumper. Restore reuses a live session for the same account, creates missing
 * folders parents first, and sends each message with APPEND.
 */
using System;
using System.IO;
using System.Text;
using MailMsgMigrMng;
using ForeignMigratorCore;
using Translator = MailMsgMigrMng.Translator;
using System.Collections.Generic;
namespace TCPmailsrvprovider
{
	public sealed class IMAP4MailSrvBackupProvider:TCPMailSrvBackupProvider
	{
		private const string A_OK = "* OK";
		private const string A_PREAUTH = "* PREAUTH";
		private const string A_TAGGED_OK = "OK";
		/// <summary>
		/// Folder names with the server delimiter replaced by a placeholder. Null means not yet
		/// listed.
		/// </summary>
		private List<string> m_folders=null;
		/// <summary>
		/// Incremented before each command and set to 1 at login, so the first tag after login is
		/// ABCD_2.
		/// </summary>
		private int m_commandID=0;
		/// <summary>
		/// Index into m_folders. -1 or any out-of-range value makes getCurrentFolderName return
		/// INBOX.
		/// </summary>
		private int m_currentFolder=0;
		private string m_folderDelemiter=null;
		/// <summary>
		/// Last unexpected continuation line, kept so a repeated one is logged only once.
		/// </summary>
		private string m_lastGoAhead=null;
		/// <summary>
		/// Account of the session restore can reuse. Null forces a new login.
		/// </summary>
		private CMailAccount m_lastMailAccount=null;
		public IMAP4MailSrvBackupProvider():base(MailSrvProviderFlags.m_backup|MailSrvProviderFlags.m_restore|MailSrvProviderFlags.m_notMailRules,"localhost",143)
		{
		}

		#region MailSrvProvider - override virtual metoods 
		public override string IdString
		{
			get
			{
				return "IMAP4";
			}
		}
		public override bool Available
		{
			get
			{
				return true;
			}
		}
		public override int Priotity
		{
			get
			{
				return 16;
			}
		}
		#endregion
		#region TCPProvider - override virtual methods 
		protected override bool GetInstalled(string ServerAnswer)
		{
			
			if (ServerAnswer.StartsWith(A_OK))
			{
				// The text after the prefix becomes the version, so "* OK IMAP4 ready" gives
				// "IMAP4 ready".
				m_VersionString=ServerAnswer.Substring(A_OK.Length,ServerAnswer.Length-A_OK.Length).Trim();
				return true;
			}
			if (ServerAnswer.StartsWith(A_PREAUTH))
			{
				m_VersionString=ServerAnswer.Substring(A_PREAUTH.Length,ServerAnswer.Length-A_PREAUTH.Length).Trim();
				return true;
			}
			return false;
		}

		#endregion
		#region Backup provider
		private bool isPreauthStirng(string ServerAnswer)
		{
			return ServerAnswer.StartsWith(A_PREAUTH);
		}
		private static string quoteString(string Value)
		{
			if (Value==null) Value=string.Empty;
			// Backslashes are doubled before quotes are escaped, so a"b becomes "a\"b". Reversing
			// the order would double the backslash just added for the quote.
			return "\""+Value.Replace("\\","\\\\").Replace("\"","\\\"")+"\"";
		}
		protected override void DoLogin(CMailAccount MailAccount)
		{
			m_folders=null;
			m_currentFolder=0;
			m_commandID=1;
			base.DoLogin(MailAccount);
			// The first line after connecting is the greeting. A PREAUTH greeting means the
			// session is already signed in, so no LOGIN is sent.
			string asnwer=ReadLine();
			if (!isPreauthStirng(asnwer))
			{
				EmptyReciveBuffer();
				sendCommand(String.Format("LOGIN {0} {1}",quoteString(MailAccount.UserName),quoteString(MailAccount.UserPassword)));
				try
				{
					readAnswers("Login failed");
				}
				catch (Exception e)
				{
					// The domain-qualified name is retried only when it differs from the plain
					// name ignoring case. Otherwise the login error is rethrown.
					if(String.Compare(MailAccount.UserName, MailAccount.UserNameWithDomain, true) != 0)
					{
						MailLogger.IgnoreError(e);
						MailLogger.Debug(String.Format("Login using '{0}' failed. Try using '{1}'", MailAccount.UserName, MailAccount.UserNameWithDomain), e.Message);
						EmptyReciveBuffer();
						sendCommand(String.Format("LOGIN {0} {1}",quoteString(MailAccount.UserNameWithDomain),quoteString(MailAccount.UserPassword)));
						readAnswers("Login failed");
					}
					else
						throw;
				}
			}
		}
		private List<string> loadFolders()
		{
			List<string> lResult=new List<string>();
			// Only untagged lines starting with "* LIST" are parsed. The name is found by scanning
			// each line backwards from its end.
			sendCommand("LIST \"\" *");
			string[] Answers=readAnswers("Get folders list failed!");
			m_folderDelemiter=string.Empty;
			for (int i=0;i< Answers.Length;i++)
			{
				if (Answers[i].StartsWith("* LIST"))
				{
					bool quoted=false;
					string str=Answers[i].Trim();
					int from=str.Length-1;
					// A line ending in a quote is a quoted name, and spaces inside it are kept.
					// For `* LIST () "/" "Sent Items"`, from stops at the space before the opening
					// quote, so folderName is "Sent Items" with its quotes. For an unquoted name
					// such as INBOX, the scan stops at the last space.
					while (from>=0)
					{
						if (str[from]=='"')
						{
							if (from==str.Length-1)
								quoted=true;
							else
							{
								from--;
								break;
							}
						}
						if ((str[from]==' ')&&(!quoted)) break;
						from--;
					}
					string folderName=str.Substring(from+1,str.Length-from-1);
					if (m_folderDelemiter==string.Empty)
					{
						string folderDelimiter=string.Empty;
						quoted=false;
						// Only the first listed folder that has a quoted delimiter sets it. For
						// the line above, scanning back from the name finds "/" between the
						// quotes.
						for (int x=from;x>=0;x--)
						{
							if (str[x]=='"')
							{
								if (quoted) break;
								quoted=true;
							}
							else if (quoted)
								folderDelimiter=str[x]+folderDelimiter;
						}
						if (folderDelimiter!=string.Empty)
							m_folderDelemiter=folderDelimiter;
					}						
					// Folders flagged \Noselect within the part before the name are skipped. A
					// match at index 0 cannot occur, because the line starts with "* LIST".
					if (str.ToLower().IndexOf(@"\noselect",0,from)<=0)
					{
						if (m_folderDelemiter!=string.Empty)
							folderName=folderName.Replace(m_folderDelemiter,@"<?FolderDelimiter?>");
						lResult.Add(Parser.UnQuoteString(folderName));
					}
				}
			}
			// An empty or unusable listing still yields INBOX, so backup always has one folder to
			// read.
			if (lResult.Count==0)	
					lResult.Add("INBOX");
			return lResult;
		}
		private void sendCommand(string Command)
		{
			// The counter moves before sending, so currentCommand afterwards names the tag just
			// sent, which readAnswers and isAnswer rely on.
			m_commandID++;
			SendLine(currentCommand()+' '+Command);
		}
		private string currentCommand()
		{
			return String.Format("ABCD_{0}",m_commandID);
		}
		private void  checkGoAhead()
		{
			try
			{
				string ServerAnswer=ReadLine().Trim();
				// Only a "+ go ahead" prefix returns silently. The tagged reply, such as a NO or BAD
				// refusal, throws. Any other line is logged once per distinct text, and a timeout
				// is only logged, so APPEND then sends the message anyway.
				if (ServerAnswer.StartsWith("+ go ahead")) return;
				if (ServerAnswer.StartsWith(currentCommand()+' ')) checkAnswer(ServerAnswer,true,"Append message.");
				if ((m_lastGoAhead==null)||(m_lastGoAhead!=ServerAnswer))
				{
					m_lastGoAhead=ServerAnswer;
					MailLogger.Debug("Go ahead answer",ServerAnswer);
				}
			}
			catch (MailSrvProviderTimeOutException)
			{
				MailLogger.Debug("Go ahead answer timeout!");
			}
		}

		/// <summary>
		/// Collects every line up to and including the tagged one. Throws
		/// MailSrvProviderServerException unless that line says OK.
		/// </summary>
		private string[] readAnswers(string InfoMsg)
		{
			List<string> Result=new List<string>();
			string commandTag=currentCommand();
			
			string str;
			do 
			{
				str=ReadLine();
				Result.Add(str);
			}while (!str.StartsWith(commandTag));
			checkAnswer(str,true,InfoMsg);
			return Result.ToArray();
		}
		private bool checkAnswer(byte [] ServerAnswer,bool RaiseError,string InfoMsg)
		{
			return checkAnswer(new string(Encoding.ASCII.GetChars(ServerAnswer)),RaiseError,InfoMsg);
		}
		private bool checkAnswer(string ServerAnswer,bool RaiseError,string InfoMsg)
		{
			string TestAnswer=currentCommand()+A_TAGGED_OK;
			// Spaces are removed before comparing, so "ABCD_5 OK done" becomes "ABCD_5OKdone" and
			// matches "ABCD_5OK".
			bool ret=ServerAnswer.Replace(" ",string.Empty).StartsWith(TestAnswer);
			if (!ret)
				if (RaiseError)
				{
					if (InfoMsg!=null)
						ServerAnswer=String.Format("{0}. Server answer {1}",InfoMsg,ServerAnswer);
					throw new MailSrvProviderServerException(ServerAnswer);
				}
			return ret;
		}
		private bool isAnswer(byte [] data)
		{
			// True only when the line is longer than the current tag and starts with its ASCII
			// bytes.
			byte [] ta=System.Text.Encoding.ASCII.GetBytes(currentCommand());
			if (data.Length>ta.Length)
			{
				for (int i=0;i<ta.Length;i++)
					if (data[i]!=ta[i])
						return false;
				return true;
			}
			else return false;
		}
		private string getCurrentFolderName(bool Native)
		{
			if ((m_folders!=null)&&(m_currentFolder>=0)&&(m_currentFolder<m_folders.Count))
			{
				string result=m_folders[m_currentFolder];
				// Native names pass through MakeFolderName with the server delimiter for use in
				// commands. Non-native names keep the placeholder.
				if (Native)
					result=CIMAP4MailMessage.MakeFolderName(result,m_folderDelemiter);
				return result;
			}
			else
				return "INBOX";
		}
		protected override int DoGetMessagesCount()
		{
			MailLogger.Debug("Select folder "+getCurrentFolderName(false)+" native "+getCurrentFolderName(true));
			sendCommand("SELECT "+quoteString(getCurrentFolderName(true)));
			try
			{
				// The SELECT_IMAP_FOLDER log line is the only use of this decoding. A decoding
				// failure is logged and does not stop the SELECT.
				MailLogger.Info(Translator.Format("SELECT_IMAP_FOLDER",System.Text.Encoding.UTF7.GetString(System.Text.Encoding.ASCII.GetBytes(CIMAP4MailMessage.MakeFolderName(getCurrentFolderName(false),@"\"))) ,LoginAccount.UserName,DisplayName));
			}
			catch(Exception e)
			{
				MailLogger.Error("IMAP4MailClient::DoGetMessagesCount() UTF-7 encoding",e);
			}
			string[] Answers=readAnswers("Select folder failed.");
			for (int i=0;i<Answers.Length;i++)
			{
				// Takes the first untagged EXISTS line: "* 5 EXISTS" loses the star and the word,
				// is trimmed to "5", and returns 5.
				if ((Answers[i].IndexOf("EXISTS")>0)&&((Answers[i][0]=='*')))
				{
					string line=Answers[i].Replace('*',' ');
					line=line.Replace("EXISTS",string.Empty).Trim();
					return Convert.ToInt32(line);
				}
			}
			//* 5 EXISTS
			throw new MailSrvProviderException("Can not determine message count");
		}
		protected override void DoReadMessages(CDumper Dumper)
		{
			m_folders=loadFolders();
			for (int i=0;i<m_folders.Count;i++)
				MailLogger.Debug("Found folder "+m_folders[i]);

			int ErrorCount=0;
			// The base loop's DoGetMessagesCount selects the folder at this index, so it must be
			// set before each base call. Folder failures that may be continued are counted and
			// raise one error after all folders.
			m_currentFolder=0;
			while (m_currentFolder<m_folders.Count)
			{
				try
				{
					base.DoReadMessages(Dumper);
				}
				catch(Exception e)
				{
					MailLogger.Error("IMAP4MailSrvBackupProvider::DoReadMessages",e);
					if (!CanCotinueWork(e))
					{
						throw;
					}
					else
					{
						MailLogger.RegisterError(e);
						ErrorCount++;
					}
				}
				m_currentFolder++;
			}
			if (ErrorCount>0)
			{
				const string nameMsg="ERR_LOADING_MESSAGES";
				throw new MailSrvProviderException(Translator.Format(nameMsg,LoginAccount.UserName,DisplayName));
			}
		}
		protected override void DoReadMessage(int MessageNumber,CDumper Dumper)
		{
			// IMAP sequence numbers start at 1, so index 0 fetches message 1.
			sendCommand(string.Format("FETCH {0} (UID FLAGS RFC822)",(MessageNumber+1)));
			bool needMakeMessage=false;
			int lineNumber=0;
			MemoryStream memStream=new MemoryStream();
			int msgSize=-1;
			int loadedMsgLen=0;
			string UID=null;
			CIMAP4MailMessageFlags MailMsgFlags=0;
			while (true)
			{
				lineNumber++;
				byte [] headerLine=ReadByteLine(false);
				// Only the first line, when it starts with '*', is treated as the FETCH header,
				// and it is not stored. For `* 1 FETCH (UID 42 FLAGS (\Seen) RFC822 {1234}`, UID
				// becomes "42". Flags are parsed from "(\Seen", which keeps the opening
				// parenthesis. The size becomes 1234.
				if ((lineNumber==1)&&(headerLine.Length>0)&&(headerLine[0]==(byte)'*'))
				{
					try
					{
						string temp_LineStream=new string(System.Text.Encoding.ASCII.GetChars(headerLine));
						int SymbolIndex=temp_LineStream.IndexOf("UID",0,temp_LineStream.Length);
						if (SymbolIndex>0)
						{
							UID=string.Empty;
							while ((SymbolIndex<temp_LineStream.Length)&&(temp_LineStream[SymbolIndex]!=' '))
								SymbolIndex++;
							while ((SymbolIndex<temp_LineStream.Length)&&(temp_LineStream[SymbolIndex]==' '))
								SymbolIndex++;
							while ((SymbolIndex<temp_LineStream.Length)&&(temp_LineStream[SymbolIndex]!=' '))
							{
								UID=UID+temp_LineStream[SymbolIndex];
								SymbolIndex++;
							}
							MailLogger.Debug("Message UID="+UID);	
						}

						SymbolIndex=temp_LineStream.IndexOf("FLAGS",0,temp_LineStream.Length);
						if (SymbolIndex>=0)
						{
							int from;
							for (from=SymbolIndex;from<temp_LineStream.Length;from++)
								if (temp_LineStream[from]=='(') break;
							int to=from;
							for (;from<temp_LineStream.Length;from++)
								if (temp_LineStream[from]==')') break;
							if ((temp_LineStream[from]==')')&&(to<from))
								MailMsgFlags=CIMAP4MailMessage.GetMailMessageFlagsFromString(temp_LineStream.Substring(to,from-to));
							MailLogger.Debug("Message Flags="+MailMsgFlags.ToString());
						}
							
						int SizeIndex=temp_LineStream.IndexOf("RFC822",0,temp_LineStream.Length);
							
						if (SizeIndex<0)
							SizeIndex=temp_LineStream.IndexOf("BODY",0,temp_LineStream.Length);
						else
							SizeIndex+=6;
						if (SizeIndex>0) 
						{
							string l_MessageLen=string.Empty;
							bool hit=false;
							while (SizeIndex<temp_LineStream.Length)
							{
								if (Char.IsNumber(temp_LineStream,SizeIndex))
								{
									hit=true;
									l_MessageLen=l_MessageLen+temp_LineStream[SizeIndex]; 
								}
								else if(hit)
								{
									msgSize=Convert.ToInt32(l_MessageLen);
									MailLogger.Debug("Message Len="+msgSize.ToString());
									break;
								}
								SizeIndex++;
							}
						}
					}
					catch(Exception e)
					{
						MailLogger.Warning("Get message length failed",e.Message);
					}
					MailLogger.Debug("Start row skipped");
				}
				else
				{
					if (needMakeMessage)
					{
						// After a line whose third-to-last byte is ')', the next line ends the
						// message if it starts with the tag. This applies when the size is unknown
						// or at least that many bytes are loaded. Otherwise the flag resets and
						// the line counts as body.
						if ((msgSize<0)||(loadedMsgLen>=msgSize))
						{
							if (isAnswer(headerLine))
							{
								MailLogger.Debug("End row found. Check for Ok");
								checkAnswer(headerLine,true,"Fetch message failed");
								MailLogger.Debug("Ok answered");
								// Drops the last three bytes, which are the ')' and the two bytes
								// after it that the end test checked.
								memStream.SetLength(memStream.Length-3);
								CIMAP4MailMessage mailMessage=new CIMAP4MailMessage(UID);
								mailMessage.FolderName=getCurrentFolderName(false);
								mailMessage.MailMessageFlags=MailMsgFlags;
								memStream.Position=0;
								mailMessage.LoadBodyFromStream(memStream);
								MailLogger.Debug("Dump message");
								Dumper.DumpMessage(mailMessage);
								MailLogger.Debug("Dump message Ok");
								return;
							}
						}
						needMakeMessage=false;
					}
					if (headerLine.Length>=3)
						if (headerLine[headerLine.Length-3]==')') 
						{
							needMakeMessage=true;
						}
					memStream.Write(headerLine,0,headerLine.Length);
					// The count includes every collected line, including the closing one, so it
					// can pass msgSize only once the literal is read.
					loadedMsgLen+=headerLine.Length;
				}
			}
		}

		private int findFolder(string folderName)
		{
			if (folderName==null)
				throw new ArgumentNullException("folderName");
			// Names are compared after unquoting and ignoring case. The result is -1 when no
			// folders are loaded.
			folderName=Parser.UnQuoteString(folderName);
			if ((m_folders==null)||(m_folders.Count==0))
				return -1;
			for (int i=0;i<m_folders.Count;i++) 
				if (string.Compare(m_folders[i],folderName,true)==0)
					return i;
			return -1;
		}

		private void tryLogin(CMailAccount MailAccount)
		{
			// A new login happens when the account differs or the connection is down. Otherwise a
			// NOOP checks the session, and a failed NOOP leads to a fresh login.
			if ((m_lastMailAccount==null)||(m_lastMailAccount!=MailAccount)||(!Connected))
			{
				Login(MailAccount);
				m_lastMailAccount=MailAccount;
			}
			else
			{
				try
				{
					sendCommand("NOOP");
					readAnswers("Noop failed!");
				}
				catch(Exception e)
				{
					MailLogger.IgnoreError(e);
					Login(MailAccount);
					m_lastMailAccount=MailAccount;
				}
			}
		}
		private int findOrCreateMapFolder(string imapFolder,out bool wasCreated)
		{
			wasCreated=false;
			int folderIndex=findFolder(imapFolder);
			if (folderIndex>=0)
			{
				return folderIndex;
			}
			else
			{
				// Parents are ensured first: for A, placeholder, B, folder A is found or created
				// before A/B is created. wasCreated ends true whenever the target was missing.
				if (imapFolder.IndexOf(@"<?FolderDelimiter?>")>=0)
					findOrCreateMapFolder(imapFolder.Substring(0,imapFolder.LastIndexOf(@"<?FolderDelimiter?>")),out wasCreated);
				//Need create
				wasCreated=true;
				try
				{
					sendCommand(String.Format("CREATE \"{0}\"",CIMAP4MailMessage.MakeFolderName(imapFolder,m_folderDelemiter)));
					MailLogger.Debug("Try to create IMAP folder",CIMAP4MailMessage.MakeFolderName(imapFolder,m_folderDelemiter));
					readAnswers("Create folder failed.");
					// The new folder is appended, so the index returned is the one just added.
					m_folders.Add(imapFolder);
					return findFolder(imapFolder);
				}
				catch(Exception e)
				{
					MailLogger.Error(String.Format("Cannot create IMAP folder \'{0}\' [{1}].",imapFolder,e.Message));
					throw;
				}
			}
		}
		protected override void DoRestoreMessage(CMailAccount MailAccount, CMailMessage MailMessage)
		{
			bool needReloadFolders=false;
			tryLogin(MailAccount);
			try
			{
				if (m_folders==null)
					m_folders=loadFolders();
				string IMAPFolderName="INBOX";
				string MessageFlags=string.Empty;
				if (MailMessage is CIMAP4MailMessage)
				{
					CIMAP4MailMessage IMAP4msg=(CIMAP4MailMessage)MailMessage;
					if (IMAP4msg.FolderName!=string.Empty) IMAPFolderName=IMAP4msg.FolderName;
					MessageFlags=IMAP4msg.MailMessageFlagsToString();
				}
				try
				{
					// Any folder creation failure falls back to INBOX, with the index set to -1 so
					// getCurrentFolderName returns INBOX.
					m_currentFolder=findOrCreateMapFolder(IMAPFolderName,out needReloadFolders);
				}
				catch(Exception e)
				{
					MailLogger.Error(string.Format("Cannot create IMAP folder '{0}' [{1}].",IMAPFolderName,e.Message));
					IMAPFolderName="INBOX";
					m_currentFolder=-1;
				}
				if (MessageFlags!=string.Empty) MessageFlags='('+MessageFlags+") ";
				// The literal size is the message's RFC 822 length. With no flags and 1200 bytes,
				// the command reads APPEND "INBOX" {1200}, and flags text F becomes (F) before the
				// size.
				sendCommand(String.Format("APPEND \"{0}\" {1}{{{2}}}",getCurrentFolderName(true),MessageFlags,MailMessage.AsRfc822.Length));
				checkGoAhead();

				CRfc822Reader Rfc822Stream=new CRfc822Reader();
				Rfc822Stream.MailMessage=MailMessage;
				
				Rfc822Stream.BeginRead();
				byte [] data;
				while ((data=Rfc822Stream.ReadByteLine(true,false,false))!=null)
				{
					SendBytes(data);
				}
				// The empty line ends both the literal and the APPEND command before the tagged
				// reply is read.
				SendLine(string.Empty);
				readAnswers("Append message.");
			}
			catch(Exception)
			{
				// Any failure clears the reusable session, so the next restore logs in again.
				m_lastMailAccount=null;
				throw;
			}
			finally
			{
				// After creating a folder, the list is cleared so the next restore fetches it
				// again from the server.
				if (needReloadFolders) m_folders=null;
			}
		}
		#endregion
	}
}
