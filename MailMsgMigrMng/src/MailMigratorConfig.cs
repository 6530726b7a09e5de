/*
 * Settings of the mail migrator. ReadConfig takes the mail platform's part of the program's
 * "Platforms" config section, a list of <add key="..." value="..."/> elements; settings that are
 * not given keep their defaults. Folders lie under the migrator's work folder.
 */
using System;
using System.IO;
using System.Xml;
using ForeignMigratorCore;

namespace MailMsgMigrMng
{
	public class MailMigratorConfig
	{
		/// <summary>Provider that backs up messages when none is named; null: searched per account.</summary>
		public static string DefaultBackupProvider = null;
		/// <summary>Provider that restores messages when none is named; null: searched per account.</summary>
		public static string DefaultRestoreProvider = null;
		/// <summary>"xml": messages inside the dump file; anything else: one file a message.</summary>
		public static string DumperType = null;
		/// <summary>Each message is offered to the local IMAP4 server first on restore.</summary>
		public static bool SmartRestore = false;
		/// <summary>Only the accounts are written into a dump, without their messages.</summary>
		public static bool SkipBackupMailMessages = false;

		public static string MailMigratorConfigDirectory
		{
			get { return MigratorConfig.WorkDirectory != null ? MigratorConfig.WorkDirectory : AppDomain.CurrentDomain.BaseDirectory; }
		}

		public static string MailMigratorLocaleDirectory
		{
			get { return Path.Combine(MailMigratorConfigDirectory, "locale"); }
		}

		public static void ReadConfig(string ConfigXml)
		{
			if (ConfigXml == null || ConfigXml.Trim() == string.Empty)
				return;
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml("<config>" + ConfigXml + "</config>");
			foreach (XmlElement setting in doc.DocumentElement.SelectNodes("add"))
			{
				string value = setting.GetAttribute("value");
				switch (setting.GetAttribute("key"))
				{
					case "DefaultBackupProvider": DefaultBackupProvider = value; break;
					case "DefaultRestoreProvider": DefaultRestoreProvider = value; break;
					case "DumperType": DumperType = value; break;
					case "SmartRestore": SmartRestore = bool.Parse(value); break;
					case "SkipBackupMailMessages": SkipBackupMailMessages = bool.Parse(value); break;
				}
			}
		}
	}
}
