namespace MailMsgMigrMng
{
	/// <summary>Called before the messages of an account are restored.</summary>
	public delegate void OnRestoreMailAccountContent(MailMigratorMng Sender, CMailAccount Account);
	/// <summary>Called before the messages of an account are backed up.</summary>
	public delegate void OnBackupMailAccountContentStart(MailMigratorMng Sender, CMailAccount Account);
	/// <summary>Called after the messages of an account are backed up.</summary>
	public delegate void OnBackupMailAccountContentEnd(MailMigratorMng Sender, CMailAccount Account);
}
