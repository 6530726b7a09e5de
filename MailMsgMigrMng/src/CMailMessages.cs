/*
 * Holds mail messages and moves them between memory, files and an XML dump. CMailMessage carries
 * the UID and the static readers and writers. A message can be stored inline as a base64 element
 * holding a deflated binary-serialized object, or as an element naming a separate deflated file.
 * It can also be read from an element naming a raw message file with IMAP attributes.
 * CRfc822MailMessage keeps the raw body in a memory stream, and CIMAP4MailMessage adds a folder
 * name stored with a neutral delimiter placeholder and flags that convert to and from
 * backslash-prefixed text. Comparison methods check a body byte for byte against a message, an
 * array or a file's tail.
 */
using System;
using System.IO;
using System.Xml;
using System.Runtime.Serialization.Formatters.Binary;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace MailMsgMigrMng
{
	[Serializable]
	public abstract class CMailMessage
	{
		public const string	Node_Message = "Message";
		public const string	Node_MessageFile = "MessageFile";
		public const string	Node_ImapFile = "ImapFile";

		public const string Attribute_UID = "UID";
		public const string	Attribute_Flags = "Flags";
		public const string	Attribute_Folder = "Folder";
			

		#region Private members
		private string	m_uid;
		#endregion
		#region Public members

		public abstract byte[] AsRfc822{
			get;
			set;
		}

		public static bool IsMailMessageNode(XmlReader XmlReader)
		{
			if (XmlReader == null) throw new ArgumentNullException("XmlReader");

			return 
				(XmlReader.NodeType == XmlNodeType.Element) && 
				((XmlReader.Name == Node_Message) || (XmlReader.Name == Node_MessageFile) || 
				(XmlReader.Name == Node_ImapFile));
		}

		/// <summary>
		/// Returns null when the reader is not on one of the three message elements. Each branch
		/// reads the element text with ReadElementString, which moves the reader past the element,
		/// so attributes must be read before it, as the ImapFile branch does. Relative file names
		/// are joined to StartDirectory unless it is null or empty.
		/// </summary>
		public static CMailMessage ReadMailMessage(XmlTextReader XmlReader, string StartDirectory)
		{
			CMailMessage	mailMessage=null;

			if (IsMailMessageNode(XmlReader))
			{
				if (XmlReader.Name == Node_Message)
				{
					string					base64;
					MemoryStream			MemStr;
					InflaterInputStream		InpStr;
					BinaryFormatter			binFormatter;

					base64=XmlReader.ReadElementString();

					MemStr=new MemoryStream(Convert.FromBase64String(base64));
					MemStr.Position=0;

					InpStr=new InflaterInputStream(MemStr);

					binFormatter=new BinaryFormatter();
					mailMessage=(CMailMessage)binFormatter.Deserialize(InpStr);
				}
				else if (XmlReader.Name == Node_MessageFile)
				{
					string	fileName;
					
					fileName=XmlReader.ReadElementString();

					if ((StartDirectory != null) && (StartDirectory != String.Empty))
						fileName=Path.Combine(StartDirectory,fileName);

					using (FileStream FileStr=new FileStream(fileName,FileMode.Open))
					{
						BinaryFormatter		binFormatter;
						InflaterInputStream	InfStr;
						MemoryStream		MemStr;
						const int			bufSize=1024;
						int					cnt;
						byte[]				buf=new byte[bufSize];

						binFormatter=new BinaryFormatter();
						
						InfStr=new InflaterInputStream(FileStr);
						MemStr=new MemoryStream();

						while ((cnt = InfStr.Read(buf,0,buf.Length))>0)
							MemStr.Write(buf,0,cnt);

						MemStr.Position=0;
						mailMessage=(CMailMessage)binFormatter.Deserialize(MemStr);
						
						InfStr.Close();
					}
				}
				else if (XmlReader.Name == Node_ImapFile)
				{
					string	uid;
					string	flags;
					string	folder;
					string	fileName;
					
					uid=XmlReader.GetAttribute(Attribute_UID);
					flags=XmlReader.GetAttribute(Attribute_Flags);
					folder=XmlReader.GetAttribute(Attribute_Folder);
					fileName=XmlReader.ReadElementString();

					// Without a UID attribute the file's name, taken before StartDirectory is
					// joined, becomes the UID.
					if ((uid == null) || (uid == String.Empty)) uid=Path.GetFileName(fileName);

					if ((StartDirectory != null) && (StartDirectory != String.Empty))
						fileName=Path.Combine(StartDirectory,fileName);

					mailMessage=new CIMAP4MailMessage(uid);

					using (FileStream FileStr=new FileStream(fileName,FileMode.Open))
						((CIMAP4MailMessage)mailMessage).LoadBodyFromStream(FileStr);

					if ((flags != null) && (flags != String.Empty))
						((CIMAP4MailMessage)mailMessage).MailMessageFlagsFromString(flags);

					// Folder attributes use '/' between levels, which SetFolderName turns into the
					// neutral placeholder.
					if ((folder != null) && (folder != String.Empty))
						((CIMAP4MailMessage)mailMessage).SetFolderName(folder,"/");
				}
			}
			
			return mailMessage;
		}

		public static void	WriteMailMessage(CMailMessage MailMessage, XmlWriter XmlWriter)
		{
			if (MailMessage == null) throw new ArgumentNullException("MailMessage");
			if (XmlWriter == null) throw new ArgumentNullException("XmlWriter");

			XmlWriter.WriteStartElement(Node_Message);

			BinaryFormatter		binFormatter;
			MemoryStream		MemStr;
			DeflaterOutputStream DefStr;
			byte[]				buf;

			MemStr=new MemoryStream();
			DefStr=new DeflaterOutputStream(MemStr);
			binFormatter=new BinaryFormatter();
			binFormatter.Serialize(DefStr,MailMessage);
			DefStr.Flush();
			// Trimming Capacity to Length makes GetBuffer return exactly the written bytes instead
			// of the stream's larger internal buffer.
			MemStr.Capacity=(int)MemStr.Length;
			
			buf=MemStr.GetBuffer();
			XmlWriter.WriteBase64(buf,0,buf.Length);
			
			XmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Writes the message to its own deflated file and puts only a reference element in the
		/// XML, the counterpart of the MessageFile branch of ReadMailMessage.
		/// </summary>
		public static void	WriteMailMessageToFile(CMailMessage MailMessage, XmlWriter XmlWriter, string FileName, string StartDirectory)
		{
			if (MailMessage == null) throw new ArgumentNullException("MailMessage");
			if (XmlWriter == null) throw new ArgumentNullException("XmlWriter");

			using (FileStream FileStr=new FileStream(FileName,FileMode.Create))
			{
				BinaryFormatter		binFormatter;
				DeflaterOutputStream DefStr;

				FileStr.SetLength(0);
				binFormatter=new BinaryFormatter();
				DefStr=new DeflaterOutputStream(FileStr);
				binFormatter.Serialize(DefStr,MailMessage);
				DefStr.Flush();
				DefStr.Close();
			}

			// If FileName starts with StartDirectory, compared case-insensitively, that prefix and
			// the one separator after it are cut so ReadMailMessage can join them again; e.g.
			// directory D and file D\m1.bin give m1.bin.
			if ((StartDirectory!=null) && (FileName.ToUpper().IndexOf(StartDirectory.ToUpper())==0))
				FileName=FileName.Substring(StartDirectory.Length+1,FileName.Length-StartDirectory.Length-1);     

			XmlWriter.WriteElementString(Node_MessageFile,FileName);
		}

		#endregion
		#region Construction/destruction
		public CMailMessage(string MessageUID)
		{
			m_uid=MessageUID;
		} 

		#endregion
		#region Public and overrided properties
		public string UID
		{
			get
			{
				return m_uid;
			}
		}

		public bool HasUID
		{
			get
			{
				return (m_uid != null) && (m_uid != String.Empty);
			}
		}

		/// <summary>
		/// Replaces every character not allowed in file names with DefaultChar, so a UID of a/b
		/// with '_' becomes a_b; a null or empty UID gives an empty string.
		/// </summary>
		public string	GetValidFileNameUID(char DefaultChar)
		{
			
			if (HasUID)
			{
				string	res;

				res=UID;
				char[] invalidChars=Path.GetInvalidFileNameChars();

				for (int i=0; i<invalidChars.Length; i++)
				{
					if (res.IndexOf(invalidChars[i])>=0)
					{
						res=res.Replace(invalidChars[i],DefaultChar);
					}
				}

				return res;
			}
			else
				return String.Empty;
		}

		public string	GetValidFileNameUID()
		{
			return GetValidFileNameUID('a');
		}

		/// <summary>
		/// A UID made only of digits is parsed as a number, e.g. 42 gives 42; any other non-empty
		/// UID is mapped through its string hash with the sign dropped, and an empty UID gives 0.
		/// </summary>
		public uint GetUIntFromUID()
		{
			if (HasUID)
			{
				foreach (char ch in m_uid)
				{
					if (!Char.IsDigit(ch))
					{
						int res=m_uid.GetHashCode();
						if (res<0)
						{
							return Convert.ToUInt32(-res);
						}
						else
						{
							return Convert.ToUInt32(res);
						}

					}
				}
				return Convert.ToUInt32(m_uid);
			}
			else
				return 0;
		}
		#endregion
		#region Public and overrided methods

		public virtual bool CompareMessages(CMailMessage Message)
		{
			if (Message == null) throw new ArgumentNullException("Message");

			return CompareMessages(Message.AsRfc822);
		}

		/// <summary>
		/// True only when both bodies have the same length and equal bytes.
		/// </summary>
		public virtual bool CompareMessages(byte[] Rfc822Body)
		{
			if (Rfc822Body == null) throw new ArgumentNullException("Rfc822Body");

			byte[]	cmpBody;
			bool	res=true;

			int		i;

			cmpBody=this.AsRfc822;

			if (cmpBody.Length != Rfc822Body.Length) return false;

			for (i=0; i<cmpBody.Length; i++)
			{
				if (cmpBody[i] != Rfc822Body[i])
				{
					res=false;
					break;
				}	
			}

			return res;
		}

		/// <summary>
		/// Checks whether this body matches the last bytes of Rfc822Body; e.g. with a 10-byte
		/// argument and a 4-byte body, Index is 6 and bytes 6 to 9 are compared. A body longer than
		/// the argument gives false.
		/// </summary>
		public virtual bool CompareMessagesToEnd(byte[] Rfc822Body)
		{
			byte[]	cmpBody;
			bool	res=true;

			int		i;
			int		Index;

			cmpBody=this.AsRfc822;
			Index=Rfc822Body.Length-cmpBody.Length;

			if (Index<0) return false;

			for (i=0; i<cmpBody.Length; i++)
			{
				if (cmpBody[i] != Rfc822Body[Index+i])
				{
					res=false;
					break;
				}	
			}

			return res;
		}
		
		/// <summary>
		/// Reads the whole file and compares this body with its tail; a missing file or any
		/// exception, logged at debug level, gives false.
		/// </summary>
		public virtual bool CompareMessages(string FileName)
		{
			try
			{
				if (!File.Exists(FileName)) return false;

				using (FileStream FileStr=new FileStream(FileName,FileMode.Open,FileAccess.Read))
				{
					byte[]	buf=new byte[FileStr.Length];
					
					FileStr.Read(buf,0,buf.Length);
					FileStr.Close();
					
					return CompareMessagesToEnd(buf);
				}
			}
			catch (Exception existsException)
			{
				MailLogger.Debug("CMailMessage::CompareMessages",existsException.Message);
			}
			
			return false;
		}

		public void	LogDuplicateMessage(CMailAccount MailAccount)
		{
			CMailMessage.LogDuplicateMessage(MailAccount,this);
		}
		
		#endregion
		#region Public static methods

		public static void LogDuplicateMessage(CMailAccount MailAccount, CMailMessage MailMessage)
		{
			MailLogger.Warning(String.Format("Message with ID='{0}' for account {1} already exists and equal!",MailMessage.UID,MailAccount.DisplayName));			
		}

		/// <summary>
		/// FileMode.CreateNew makes this throw if the file already exists; unlike
		/// WriteMailMessageToFile the object is stored uncompressed, and DeserializeFromFile is its
		/// counterpart.
		/// </summary>
		public static void SerializeToNewFile(CMailMessage Message, string fileName) 
		{
			if (Message == null) throw new ArgumentNullException("Message");

			using (FileStream FileStr=new FileStream(fileName,FileMode.CreateNew))
			{
				BinaryFormatter				binFrm=new BinaryFormatter();
				binFrm.Serialize(FileStr,Message);
			}
		}

		public static CMailMessage DeserializeFromFile(string fileName) 
		{
			using (FileStream FileStr=new FileStream(fileName,FileMode.Open))
			{
				BinaryFormatter				binFrm=new BinaryFormatter();
				return (CMailMessage)binFrm.Deserialize(FileStr);
			}
		}

		#endregion
	} // CMailMessage

	[Serializable]
	public class CRfc822MailMessage : CMailMessage
	{
		#region Private members

		/// <summary>
		/// Holds the raw message; its internal buffer can be longer than the data it holds, which
		/// AsRfc822 returns as is.
		/// </summary>
		private MemoryStream m_bodyStream;

		#endregion
		#region Construction/destruction
		public CRfc822MailMessage(string MessageUID) : base(MessageUID)
		{
			m_bodyStream=new MemoryStream();
		} 

		#endregion
		#region Public and overrided methods

		public virtual void Clear()
		{
			m_bodyStream.SetLength(0);
		}

		/// <summary>
		/// Replaces the body with everything from the source's current position to its end.
		/// Capacity is preset from Length minus Position, so the source must support Length.
		/// </summary>
		public virtual void	LoadBodyFromStream(Stream Source)
		{
			if (Source == null) throw new ArgumentNullException("Source");

			this.Clear();

			byte[]	buf=new byte[4096];
			int		readed;

			m_bodyStream.Capacity=(int)(Source.Length-Source.Position);

			do
			{
				readed=Source.Read(buf,0,buf.Length);
				if (readed > 0) m_bodyStream.Write(buf,0,readed);
			}	while (readed > 0);
		}

		public void LoadBodyFromFile(string filename)
		{
			if (filename == null) throw new ArgumentNullException("filename");

			using (FileStream FileStr=new FileStream(filename,FileMode.Open,FileAccess.Read))
			{	
				FileStr.Position=0;
				LoadBodyFromStream(FileStr);
			}
		}

		#endregion
		#region Public and overrided properties
		public override byte[] AsRfc822
		{
			get
			{
				// WARNING! Will be writed all message body, but not only message!
				return m_bodyStream.GetBuffer();
			}
			set
			{
				// The value is copied in through LoadBodyFromStream, so later changes to the array
				// do not alter the body.
				this.Clear();

				MemoryStream MemStr=new MemoryStream(value);
				MemStr.Position=0;
				
				LoadBodyFromStream(MemStr);
			}
		}

		#endregion
	} // CRfc822MailMessage

	[Serializable]
	public class CIMAP4MailMessage : CRfc822MailMessage
	{
		#region Public const members

		/// <summary>
		/// Placeholder standing for the hierarchy separator in stored folder names, so a name can
		/// later be rendered with any delimiter.
		/// </summary>
		public const string	StdFoderDelimiter="<?FolderDelimiter?>";

		#endregion
		#region Private members

		private string						m_folderName;
		private CIMAP4MailMessageFlags		m_msgFlags;

		#endregion
		#region Construction/destruction
		public CIMAP4MailMessage(string MessageUID) : base(MessageUID)
		{
		} 

		#endregion
		#region Public and overrided properties
		public string FolderName
		{
			get
			{
				if (m_folderName == null)
					return String.Empty;
				else
					return m_folderName;
			}
			set
			{
				m_folderName=value;
			}
		}

		/// <summary>
		/// Example: Inbox/Sub with delimiter / is stored as Inbox&lt;?FolderDelimiter?&gt;Sub, and
		/// GetFolderName with a backslash then returns Inbox\Sub. A null or empty name or delimiter
		/// leaves the name unchanged.
		/// </summary>
		public void SetFolderName(string FolderName, string Delimiter)
		{
			if ((FolderName != null) && (FolderName != String.Empty) && (Delimiter != null) && (Delimiter != String.Empty))
				FolderName=FolderName.Replace(Delimiter,CIMAP4MailMessage.StdFoderDelimiter);

			this.FolderName=FolderName;
		}

		public void SetFolderName(string FolderName)
		{
			SetFolderName(FolderName,"\\");
		}

		public string GetFolderName(string Delimiter)
		{
			return MakeFolderName(FolderName,Delimiter);
		}

		/// <summary>
		/// With a null or empty delimiter the placeholder stays in the returned name.
		/// </summary>
		public static string MakeFolderName(string FolderName, string Delimiter)
		{
			if ((Delimiter == null) || (Delimiter == String.Empty))
				return FolderName;
			else
				return FolderName.Replace(CIMAP4MailMessage.StdFoderDelimiter,Delimiter);
		}

		public CIMAP4MailMessageFlags MailMessageFlags
		{
			get
			{
				return m_msgFlags;
			}
			set
			{
				m_msgFlags=value;
			}
		}
		#endregion
		#region Public and overrided methods
		
		/// <summary>
		/// Builds a space-separated list of backslash-prefixed names of every enum member whose
		/// bits are all set, skipping None; no set flags give an empty string.
		/// </summary>
		public string MailMessageFlagsToString()
		{
			string res=String.Empty;
			Array Members=System.Enum.GetValues(typeof(CIMAP4MailMessageFlags));

			for (int i=0; i<Members.Length; i++)
			{
				if (((m_msgFlags & ((CIMAP4MailMessageFlags)Members.GetValue(i))) == ((CIMAP4MailMessageFlags)Members.GetValue(i)))
					&& (((CIMAP4MailMessageFlags)Members.GetValue(i))!=CIMAP4MailMessageFlags.None))
					res += " \\" + System.Enum.GetName(typeof(CIMAP4MailMessageFlags),Members.GetValue(i));
			}

			return res.Trim();
		}

		public void MailMessageFlagsFromString(string Flags)
		{
			m_msgFlags=GetMailMessageFlagsFromString(Flags);
		}
		
		#endregion
		#region Public static methods

		/// <summary>
		/// Matching is case-insensitive and by substring: each member name is searched for with a
		/// backslash before it anywhere in the text, and every match is ORed in. Text with no
		/// matches gives None.
		/// </summary>
		public static CIMAP4MailMessageFlags GetMailMessageFlagsFromString(string Flags)
		{
			if (Flags == null) throw new ArgumentNullException(CMailMessage.Attribute_Flags);

			CIMAP4MailMessageFlags		res=CIMAP4MailMessageFlags.None;
			string[]					Members;

			string tmp;

			Members=System.Enum.GetNames(typeof(CIMAP4MailMessageFlags));
			Flags=Flags.ToLower();

			for (int i=0; i<Members.Length; i++)
			{
				tmp=Members[i].ToLower();
				if (Flags.IndexOf("\\"  + tmp) >= 0)
					res = res | ((CIMAP4MailMessageFlags)System.Enum.Parse(typeof(CIMAP4MailMessageFlags),Members[i],true));
			}
			
			return res;
		}

		#endregion
	} // CIMAP4MailMessage
} // MailMsgMigrMng
