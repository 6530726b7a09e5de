using System;

namespace MailMsgMigrMng
{
	/// <summary>
	/// IMAP4 system flags a message keeps through backup and restore; the names are the flags
	/// without their backslash (\Seen ...).
	/// </summary>
	[Flags]
	[Serializable]
	public enum CIMAP4MailMessageFlags
	{
		None = 0,
		Seen = 0x1,
		Answered = 0x2,
		Flagged = 0x4,
		Deleted = 0x8,
		Draft = 0x10
	}
}
