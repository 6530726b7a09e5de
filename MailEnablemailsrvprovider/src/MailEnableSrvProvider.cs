/*
 * Adapts the migration core's provider base class to a mail server that is driven through COM
 * objects created from registered ProgIDs, with every property and method reached through
 * late-bound InvokeMember calls. Backup walks the logins first and then each post office's groups
 * and lists, and turns each of them into a CMailAccount entry in the account manager. Separately,
 * it reads each account's .mai message files and _index.xml flags into the dumper. Restore creates
 * missing logins and mailboxes, then writes each message as a file in the account's Inbox, and
 * removes index files afterward. Folder locations come from registry values cached in static
 * fields, and a static counter names the imported files.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;

using ForeignMigratorCore;
using Microsoft.Win32;
using MailMsgMigrMng;

namespace MailEnablemailsrvprovider
{
	public sealed class MailEnableSrvProvider: MailSrvProvider
	{
		/// <summary>
		/// Registry key read for the installed version and, as a fallback, for the mail root and
		/// data directory values.
		/// </summary>
		private const string MAIL_ENABLE_PATH = @"SOFTWARE\Mail Enable\Mail Enable";
		/// <summary>
		/// Registry key holding the mail root directory; mainEnableMailRootPath checks it before
		/// the fallback key.
		/// </summary>
		private const string MAIL_ENABLE_MAIL_ROOT = @"SOFTWARE\Mail Enable\Mail Enable\connectors\sf";

		/// <summary>
		/// Maps a lowercased top-level mailbox folder name to the IMAP folder name used in the
		/// export. A null value makes DoBackupMessages skip that folder, and names not in the map
		/// keep their own name.
		/// </summary>
		private static readonly Dictionary<string, string> s_predifinedImapFoldersMapping = new Dictionary<string, string>();
		static MailEnableSrvProvider()
		{
			s_predifinedImapFoldersMapping["contacts"] = null;
			s_predifinedImapFoldersMapping["deleted items"] = "Trash";
			s_predifinedImapFoldersMapping["sent items"] = "Outbox";
		}

		/// <summary>
		/// Static, so all instances share it and it keeps rising across accounts in one process; it
		/// grows only when a generated import file name already exists.
		/// </summary>
		private static int m_messageCount = 1;

		/// <summary>
		/// Late-bound COM types, resolved once in the constructor; each is null when its ProgID is
		/// not registered.
		/// </summary>
		Type mailboxClass;
		Type loginClass;
		Type postofficeClass;
		Type addressMapClass;
		Type groupClass;
		Type groupMemberClass;
		Type listClass;
		Type listMemberClass;

		/// <summary>
		/// The flags passed to the base class declare which account properties this provider
		/// handles: passwords, aliases, forwarding, autoresponders and lists.
		/// </summary>
		public MailEnableSrvProvider():
		base(MailSrvProviderFlags.SFUserPassword | 
			MailSrvProviderFlags.SFUserAliases | 
			MailSrvProviderFlags.SFUserForward | 
			MailSrvProviderFlags.SFUserResponder | 
			MailSrvProviderFlags.SFUserList)
		{
			// Passing false makes GetTypeFromProgID return null instead of throwing when the
			// ProgID is missing, and Installed then checks for that. Mono has no COM and throws
			// NotImplementedException here; the types then stay null as for a missing ProgID.
			try
			{
			mailboxClass = Type.GetTypeFromProgID("MEAOPO.MailBox", false);
			postofficeClass = Type.GetTypeFromProgID("MEAOPO.Postoffice", false);
			loginClass = Type.GetTypeFromProgID("MEAOAU.Login", false);
			addressMapClass = Type.GetTypeFromProgID("MEAOAM.AddressMap", false);
			groupClass = Type.GetTypeFromProgID("MEAOPO.Group", false);
			groupMemberClass = Type.GetTypeFromProgID("MEAOPO.GroupMember", false);
			listClass = Type.GetTypeFromProgID("MEAOLS.List", false);
			listMemberClass = Type.GetTypeFromProgID("MEAOLS.ListMember", false);
			}
			catch (NotImplementedException)
			{
			}
		}

		public override bool Installed
		{
			get
			{
				try
				{
					// Only the four types used for accounts and aliases are required here; the
					// group and list types are not checked.
					if	(
							(mailboxClass == null) || 
							(postofficeClass == null) || 
							(loginClass == null) || 
							(addressMapClass == null)
						)
						return false;

					// Beyond the COM registrations, the registry version value must also be
					// present.
					return getVersion() != null;
				}
				catch (Exception ex)
				{
					MailLogger.Debug("MailEnableSrvProvider::Installed", ex.Message);
				}

				return false;
			}
		}

		public override string IdString { get { return "MailEnable"; } }
		public override string Version { get { return getVersion(); } }
		public override string DisplayName
		{
			get
			{
				// Yields IdString, then " v.", then the registry version; a missing version leaves
				// nothing after the "v.".
				return string.Format("{0} v.{1}", IdString, Version);
			}
		}

		public override int Priotity
		{
			get
			{
				return 30;
			}
		}

		/// <summary>
		/// Returns null when the key is absent, and GetValue also gives null for a key without a
		/// Version value, which makes Installed report false.
		/// </summary>
		private static string getVersion()
		{
			using (RegistryKey oKey = Registry.LocalMachine.OpenSubKey(MAIL_ENABLE_PATH))
			{
				if (oKey != null)
					return (string)oKey.GetValue("Version");

				return null;
			}
		}

		/// <summary>
		/// Puts every login property back to an empty string or -1. It runs before each
		/// FindFirstLogin, FindNextLogin and GetLogin call so that values read from the previous
		/// record are not carried into the next call.
		/// </summary>
		void resetLoginClass(object login)
		{
			loginClass.InvokeMember("Account", System.Reflection.BindingFlags.SetProperty, null, login, new object[] { string.Empty });
			loginClass.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, login, new object[] { string.Empty });
			loginClass.InvokeMember("Host", System.Reflection.BindingFlags.SetProperty, null, login, new object[] { string.Empty });
			loginClass.InvokeMember("LastAttempt", System.Reflection.BindingFlags.SetProperty, null, login, new object[] { -1 });
			loginClass.InvokeMember("LastSuccessfulLogin", System.Reflection.BindingFlags.SetProperty, null, login, new object[] { -1 });
			loginClass.InvokeMember("LoginAttempts", System.Reflection.BindingFlags.SetProperty, null, login, new object[] { -1 });
			loginClass.InvokeMember("Password", System.Reflection.BindingFlags.SetProperty, null, login, new object[] { string.Empty });
			loginClass.InvokeMember("Rights", System.Reflection.BindingFlags.SetProperty, null, login, new object[] { string.Empty });
			loginClass.InvokeMember("Status", System.Reflection.BindingFlags.SetProperty, null, login, new object[] { -1 });
			loginClass.InvokeMember("UserName", System.Reflection.BindingFlags.SetProperty, null, login, new object[] { string.Empty });
		}

		/// <summary>
		/// Same clearing pattern for the post office object, used before each post office
		/// enumeration step and before GetPostoffice.
		/// </summary>
		void resetPostofficeClass(object po)
		{
			postofficeClass.InvokeMember("Account", System.Reflection.BindingFlags.SetProperty, null, po, new object[] { string.Empty });
			postofficeClass.InvokeMember("Host", System.Reflection.BindingFlags.SetProperty, null, po, new object[] { string.Empty });
			postofficeClass.InvokeMember("Name", System.Reflection.BindingFlags.SetProperty, null, po, new object[] { string.Empty });
			postofficeClass.InvokeMember("Status", System.Reflection.BindingFlags.SetProperty, null, po, new object[] { -1 });
		}

		/// <summary>
		/// Clears the mailbox object before setMailboxClass fills in the post office and mailbox
		/// name for a lookup.
		/// </summary>
		void resetMailboxClass(object mb)
		{
			mailboxClass.InvokeMember("Host", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { string.Empty });
			mailboxClass.InvokeMember("Postoffice", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { string.Empty });
			mailboxClass.InvokeMember("RedirectAddress", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { string.Empty });
			mailboxClass.InvokeMember("RedirectStatus", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { -1 });
			mailboxClass.InvokeMember("Size", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { -1 });
			mailboxClass.InvokeMember("Status", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { -1 });
		}

		/// <summary>
		/// Clears the address map and sets only DestinationAddress, so the FindFirstAddressMap and
		/// FindNextAddressMap calls that follow are given just the destination.
		/// </summary>
		void resetAddressMap(object am, string adrmap)
		{
			addressMapClass.InvokeMember("Account", System.Reflection.BindingFlags.SetProperty, null, am, new object[] { string.Empty });
			addressMapClass.InvokeMember("DestinationAddress", System.Reflection.BindingFlags.SetProperty, null, am, new object[] { adrmap });
			addressMapClass.InvokeMember("Scope", System.Reflection.BindingFlags.SetProperty, null, am, new object[] { string.Empty });
			addressMapClass.InvokeMember("SourceAddress", System.Reflection.BindingFlags.SetProperty, null, am, new object[] { string.Empty });
		}

		/// <summary>
		/// Builds the destination in the bracketed SF form; domain example.com and user john give
		/// "[SF:example.com/john]".
		/// </summary>
		void resetAddressMap(object am, CMailAccount MailAccount)
		{
			resetAddressMap(am, string.Format("[SF:{0}/{1}]", MailAccount.DomainName, MailAccount.UserNameWithoutDomain));
		}

		/// <summary>
		/// Clears the group object; callers set Postoffice again right after, before each
		/// FindFirstGroup or FindNextGroup.
		/// </summary>
		void resetGroup(object grp)
		{
			groupClass.InvokeMember("RecipientAddress", System.Reflection.BindingFlags.SetProperty, null, grp, new object[] { string.Empty });
			groupClass.InvokeMember("Postoffice", System.Reflection.BindingFlags.SetProperty, null, grp, new object[] { string.Empty });
			groupClass.InvokeMember("Groupname", System.Reflection.BindingFlags.SetProperty, null, grp, new object[] { string.Empty });
			groupClass.InvokeMember("Groupfile", System.Reflection.BindingFlags.SetProperty, null, grp, new object[] { string.Empty });
			groupClass.InvokeMember("GroupStatus", System.Reflection.BindingFlags.SetProperty, null, grp, new object[] { -1 });
		}

		/// <summary>
		/// Clears the member address while keeping the post office and group name in Postoffice and
		/// Mailbox; it is reapplied before each member enumeration call.
		/// </summary>
		void resetGroupMember(object grpmb, string domain, string grpname)
		{
			groupMemberClass.InvokeMember("Address", System.Reflection.BindingFlags.SetProperty, null, grpmb, new object[] { string.Empty });
			groupMemberClass.InvokeMember("Postoffice", System.Reflection.BindingFlags.SetProperty, null, grpmb, new object[] { domain });
			groupMemberClass.InvokeMember("Mailbox", System.Reflection.BindingFlags.SetProperty, null, grpmb, new object[] { grpname });
		}

		/// <summary>
		/// Keeps the domain in AccountName and clears the rest before each list enumeration call.
		/// </summary>
		void resetList(object list, string domain)
		{
			listClass.InvokeMember("AccountName", System.Reflection.BindingFlags.SetProperty, null, list, new object[] { domain });
			listClass.InvokeMember("ListName", System.Reflection.BindingFlags.SetProperty, null, list, new object[] { string.Empty});
			listClass.InvokeMember("ListType", System.Reflection.BindingFlags.SetProperty, null, list, new object[] { -1 });
			listClass.InvokeMember("ListStatus", System.Reflection.BindingFlags.SetProperty, null, list, new object[] { -1 });
			listClass.InvokeMember("ModeratorAddress", System.Reflection.BindingFlags.SetProperty, null, list, new object[] { string.Empty });
		}

		/// <summary>
		/// Keeps the domain and list name, and clears address and status before each list member
		/// enumeration call.
		/// </summary>
		void resetListMember(object listMember, string domain, string listName)
		{
			listMemberClass.InvokeMember("AccountName", System.Reflection.BindingFlags.SetProperty, null, listMember, new object[] { domain });
			listMemberClass.InvokeMember("ListName", System.Reflection.BindingFlags.SetProperty, null, listMember, new object[] { listName });
			listMemberClass.InvokeMember("Address", System.Reflection.BindingFlags.SetProperty, null, listMember, new object[] { string.Empty });
			listMemberClass.InvokeMember("Status", System.Reflection.BindingFlags.SetProperty, null, listMember, new object[] { -1 });
		}

		/// <summary>
		/// Sets the two properties that identify a mailbox for GetMailbox or AddMailbox.
		/// </summary>
		void setMailboxClass(object mb, string domain, string username)
		{
			mailboxClass.InvokeMember("Postoffice", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { domain });
			mailboxClass.InvokeMember("Mailbox", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { username });
		}

		void setMailboxClass(object mb, CMailAccount MailAccount)
		{
			setMailboxClass(mb, MailAccount.DomainName, MailAccount.UserNameWithoutDomain);
		}

		private bool smptMapTpSmtp(ref string smtpmap)
		{
			int i = smtpmap.IndexOf("SMTP:");
			if (i > 0)
			{
				smtpmap = smtpmap.Substring(i + "SMTP:".Length);
				smtpmap = smtpmap.Replace("[", string.Empty).Replace("]", string.Empty).Trim();
				return true;
			}
			return false;
		}

		private bool sfMapTpSmtp(ref string sfmap)
		{
			int i = sfmap.IndexOf("SF:");
			if (i > 0)
			{
				string sb = sfmap.Substring(i + "SF:".Length);
				sb = sb.Replace("[", string.Empty).Replace("]", string.Empty).Trim();
				i = sb.IndexOf('/');
				if (i > 0)
				{
					sfmap = sb.Substring(i + 1) + "@" + sb.Substring(0, i);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Runs two passes, logins first and then post offices for groups and lists, so that group
		/// handling can reuse accounts already added from logins through AccountMng.Find.
		/// </summary>
		protected override void DoBackupAccounts(CAccountMng AccountMng)
		{
			try
			{
				// One login object and one mailbox object are reused for the whole enumeration,
				// which is why each step resets them first.
				object login = Activator.CreateInstance(loginClass);
				object mb = Activator.CreateInstance(mailboxClass);

				resetLoginClass(login);
				// Enumeration continues while the call returns 1; any other value ends the loop.
				int f = (int)loginClass.InvokeMember("FindFirstLogin", System.Reflection.BindingFlags.InvokeMethod, null, login, null);
				while (f == 1)
				{
					// Builds the account from the current login record's UserName, Password and
					// Account values.
					CMailAccount MailAccount = new CMailAccount(
						(string)loginClass.InvokeMember("UserName", System.Reflection.BindingFlags.GetProperty, null, login, null),
						(string)loginClass.InvokeMember("Password", System.Reflection.BindingFlags.GetProperty, null, login, null),
						(string)loginClass.InvokeMember("Account", System.Reflection.BindingFlags.GetProperty, null, login, null));

					resetMailboxClass(mb);
					setMailboxClass(mb, MailAccount);

					// A login without a mailbox is skipped and not added to the manager.
					if ((int)mailboxClass.InvokeMember("GetMailbox", System.Reflection.BindingFlags.InvokeMethod, null, mb, null) == 1)
					{
						// A failure while reading forwarding, quota, responder or aliases is
						// logged and handled, but the account is still added with whatever was
						// read before the failure.
						try
						{
							backupMailBox(MailAccount, mb);
						}
						catch (Exception e)
						{
							MailLogger.Error("MailEnableSrvProvider::DoBackupAccounts backupMailBox", e.Message);
							Msc.HandleException(e, false, true);
						}

						AccountMng.Add(MailAccount); 
					}
					
					resetLoginClass(login);
					f = (int)loginClass.InvokeMember("FindNextLogin", System.Reflection.BindingFlags.InvokeMethod, null, login, null);
				}

				// Groups and lists are read per post office name; a null name skips that post
				// office.
				object po = Activator.CreateInstance(postofficeClass);
				resetPostofficeClass(po);
				f = (int)postofficeClass.InvokeMember("FindFirstPostoffice", System.Reflection.BindingFlags.InvokeMethod, null, po, null);
				while (f == 1)
				{
					string domain = (string)postofficeClass.InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, po, null);

					if (domain != null)
					{
						// Group and list failures are caught separately, so a failure in the
						// groups still lets the lists of the same post office be read.
						try
						{
							backupMailGroups(AccountMng, domain);
						}
						catch (Exception e)
						{
							MailLogger.Error("MailEnableSrvProvider::DoBackupAccounts backupMailGroups", e.Message);
							Msc.HandleException(e, false, true);
						}

						try
						{
							backupMailLists(AccountMng, domain);
						}
						catch (Exception e)
						{
							MailLogger.Error("MailEnableSrvProvider::DoBackupAccounts backupMailLists", e.Message);
							Msc.HandleException(e, false, true);
						}
					}

					resetPostofficeClass(po);
					f = (int)postofficeClass.InvokeMember("FindNextPostoffice", System.Reflection.BindingFlags.InvokeMethod, null, po, null);
				}
			}
			catch (Exception e)
			{
				// Any failure outside the per-item handlers, such as in COM object creation or
				// enumeration, aborts the whole backup wrapped in MailSrvProviderException.
				throw new MailSrvProviderException("MailEnableSrvProvider::LoadAccounts failed", e);
			}
		}

		/// <summary>
		/// Reads forwarding, quota, post box status, the autoresponder file and the aliases of one
		/// account from a mailbox object that the caller has already loaded.
		/// </summary>
		private void backupMailBox(CMailAccount account, object mailbox)
		{
			object am = Activator.CreateInstance(addressMapClass);
			

			string s = (string)mailboxClass.InvokeMember("RedirectAddress", System.Reflection.BindingFlags.GetProperty, null, mailbox, null);
			if ((s != null) && (s != string.Empty))
			{
				s = s.Replace("[", string.Empty).Replace("]", string.Empty).Replace("SMTP:", string.Empty);
				account.Forward = s;
			}

			// Any nonzero RedirectStatus or Status counts as enabled, and Limit is copied
			// unchanged as the quota.
			account.ForwardEnabled = (int)mailboxClass.InvokeMember("RedirectStatus", System.Reflection.BindingFlags.GetProperty, null, mailbox, null) != 0;
			account.MailQuota = (int)mailboxClass.InvokeMember("Limit", System.Reflection.BindingFlags.GetProperty, null, mailbox, null);
			account.PostBox = (int)mailboxClass.InvokeMember("Status", System.Reflection.BindingFlags.GetProperty, null, mailbox, null) != 0;

			// f records which responder file was found: 1 for AUTORESPOND.CFG, 2 for
			// AUTORESPOND.CF_, and 0 for none. The responder is marked enabled only for 1.
			int f = 0;
			string respfile = getMailAccountFolder(account);
			respfile = Path.Combine(respfile, "AUTORESPOND.CFG");
			if (File.Exists(respfile))
			{
				f = 1;
			}
			else
			{
				respfile = Path.ChangeExtension(respfile, ".CF_");
				if (File.Exists(respfile))
				{
					f = 2;
				}
			}

			if (f > 0)
			{
				try
				{
					// The file is parsed as an RFC 822 message, so its Subject header and body
					// become the responder subject and text. A failure goes to
					// Msc.HandleException, and alias reading still goes on.
					CRfc822MailMessage msg = new CRfc822MailMessage(null);
					msg.LoadBodyFromFile(respfile);
					CRfc822Reader rfreader = new CRfc822Reader();

					rfreader.MailMessage = msg;
					account.Responder.Enable = f == 1;
					account.Responder.Subject = rfreader.Subject;
					account.Responder.TextBody = rfreader.Body;
				}
				catch (Exception e)
				{
					Msc.HandleException(e, false, true);
				}
			}

			// Address maps are looked up by this account's SF destination. Each SMTP source
			// address other than the account's own address, compared without case, becomes an
			// alias.
			resetAddressMap(am, account);
			if (1 == (int)addressMapClass.InvokeMember("FindFirstAddressMap", System.Reflection.BindingFlags.InvokeMethod, null, am, null))
			{
				do
				{
					string sm = (string)addressMapClass.InvokeMember("SourceAddress", System.Reflection.BindingFlags.GetProperty, null, am, null);
					if (smptMapTpSmtp(ref sm) && (sm.ToLower() != account.UserNameWithDomain.ToLower()))
					{
						account.AddMailAlias(sm);
					}

					// The map is reset with the same destination before each FindNextAddressMap.
					resetAddressMap(am, account);
				} while (1 == (int)addressMapClass.InvokeMember("FindNextAddressMap", System.Reflection.BindingFlags.InvokeMethod, null, am, null));
			}
		}

		/// <summary>
		/// For each group in the post office, every address map that points at the group's
		/// recipient address yields a group account, and the group's members become that account's
		/// forward targets.
		/// </summary>
		private void backupMailGroups(CAccountMng AccountMng, string domainname)
		{
			object grp = Activator.CreateInstance(groupClass);
			object grpmb = Activator.CreateInstance(groupMemberClass);
			object am = Activator.CreateInstance(addressMapClass);

			resetGroup(grp);
			// Postoffice is set after the reset because resetGroup clears it, and it is set again
			// the same way before FindNextGroup.
			groupClass.InvokeMember("Postoffice", System.Reflection.BindingFlags.SetProperty, null, grp, new object[] { domainname });
			int fa = (int)groupClass.InvokeMember("FindFirstGroup", System.Reflection.BindingFlags.InvokeMethod, null, grp, null);
			while (fa == 1)
			{
				string sa = (string)groupClass.InvokeMember("RecipientAddress", System.Reflection.BindingFlags.GetProperty, null, grp, null);
				string grpname = (string)groupClass.InvokeMember("GroupName", System.Reflection.BindingFlags.GetProperty, null, grp, null);
				bool grpStatus = 1 == (int)groupClass.InvokeMember("GroupStatus", System.Reflection.BindingFlags.GetProperty, null, grp, null);

				if (sa != null)
				{
					resetAddressMap(am, sa); 
					int fb = (int)addressMapClass.InvokeMember("FindFirstAddressMap", System.Reflection.BindingFlags.InvokeMethod, null, am, null);
					while (fb == 1)
					{
						string sam = (string)addressMapClass.InvokeMember("SourceAddress", System.Reflection.BindingFlags.GetProperty, null, am, null);
						if (smptMapTpSmtp(ref sam))
						{
							CMailAccount account = new CMailAccount(sam, string.Empty, domainname);
							// The user name is rebuilt as UserNameWithoutDomain plus "@" and the
							// post office domain, so the account is keyed to this post office.
							account.UserName = account.UserNameWithoutDomain + "@" + domainname;
							// An account of the same name, such as one already read from logins,
							// is reused and marked as a group instead of being added twice.
							if (AccountMng.Find(account.UserName, domainname) != null)
								account = AccountMng.Find(account.UserName, domainname);
							else
								AccountMng.Add(account);

							account.IsGroup = true;

							// A GroupStatus of 1 enables forwarding; other values leave
							// ForwardEnabled as it was.
							if (grpStatus)
								account.ForwardEnabled = true;

							// Members are enumerated once for each SMTP address map of the group,
							// so a group with two such maps has its members added to both
							// accounts.
							resetGroupMember(grpmb, domainname, grpname);
							int frb = (int)groupMemberClass.InvokeMember("FindFirstGroupMember", System.Reflection.BindingFlags.InvokeMethod, null, grpmb, null);
							while (frb == 1)
							{
								string sr = (string)groupMemberClass.InvokeMember("Address", System.Reflection.BindingFlags.GetProperty, null, grpmb, null);
								if (sr != null)
								{
									// The SMTP form is tried first, then the SF form; a member
									// address that matches neither is dropped.
									if	(
											smptMapTpSmtp(ref sr) ||
											sfMapTpSmtp(ref sr)
										)
										account.AddForward(sr);
								}

								resetGroupMember(grpmb, domainname, grpname);
								frb = (int)groupMemberClass.InvokeMember("FindNextGroupMember", System.Reflection.BindingFlags.InvokeMethod, null, grpmb, null);
							}
						}

						resetAddressMap(am, sa);
						fb = (int)addressMapClass.InvokeMember("FindNextAddressMap", System.Reflection.BindingFlags.InvokeMethod, null, am, null);
					}
				}

				resetGroup(grp);
				groupClass.InvokeMember("Postoffice", System.Reflection.BindingFlags.SetProperty, null, grp, new object[] { domainname });
				fa = (int)groupClass.InvokeMember("FindNextGroup", System.Reflection.BindingFlags.InvokeMethod, null, grp, null);
			}
		}

		/// <summary>
		/// Each list becomes a mailing list account, with its admin and member addresses converted
		/// from SMTP or SF form.
		/// </summary>
		private void backupMailLists(CAccountMng AccountMng, string domainname)
		{
			object list = Activator.CreateInstance(listClass);
			object listmember = Activator.CreateInstance(listMemberClass);

			resetList(list, domainname);
			int fa = (int)listClass.InvokeMember("FindFirstList", System.Reflection.BindingFlags.InvokeMethod, null, list, null);
			while (fa == 1)
			{
				string lname = (string)listClass.InvokeMember("ListName", System.Reflection.BindingFlags.GetProperty, null, list, null);
				string ladm = (string)listClass.InvokeMember("ModeratorAddress", System.Reflection.BindingFlags.GetProperty, null, list, null);
				// Any nonzero ListStatus marks the list enabled.
				int iStatus = (int)listClass.InvokeMember("ListStatus", System.Reflection.BindingFlags.GetProperty, null, list, null);

				if (lname != null)
				{
					CMailAccount account = new CMailAccount(lname, string.Empty, domainname);
					// Both conversions are applied in turn, and each leaves the string unchanged
					// when it does not match, so the admin address stays in its raw form if
					// neither applies.
					smptMapTpSmtp(ref ladm);
					sfMapTpSmtp(ref ladm);
					account.SetMailListAdminMail(ladm);
					account.MailListEnabled = iStatus != 0;

					// Added without a Find check, unlike group accounts.
					AccountMng.Add(account);

					resetListMember(listmember, domainname, lname);
					// fa is reused for the member loop. It ends at a value other than 1 and is
					// then overwritten by FindNextList below, so the outer loop is not cut short.
					fa = (int)listMemberClass.InvokeMember("FindFirstListMember", System.Reflection.BindingFlags.InvokeMethod, null, listmember, null);
					while (fa == 1)
					{
						string s = (string)listMemberClass.InvokeMember("Address", System.Reflection.BindingFlags.GetProperty, null, listmember, null);
						if (s != null)
						{
							if	(
									smptMapTpSmtp(ref s) ||
									sfMapTpSmtp(ref s)
								)
								account.AddMailListAddress(s);
						}

						resetListMember(listmember, domainname, lname);
						fa = (int)listMemberClass.InvokeMember("FindNextListMember", System.Reflection.BindingFlags.InvokeMethod, null, listmember, null);
					}
				}

				resetList(list, domainname);
				fa = (int)listClass.InvokeMember("FindNextList", System.Reflection.BindingFlags.InvokeMethod, null, list, null);
			}
		}

		/// <summary>
		/// True when the mailbox lookup for the account's post office and user name returns 1.
		/// </summary>
		protected override bool DoCheckAccount(CMailAccount MailAccount)
		{
			object mb = Activator.CreateInstance(mailboxClass);
			resetMailboxClass(mb);
			setMailboxClass(mb, MailAccount);
			return (int)mailboxClass.InvokeMember("GetMailBox", System.Reflection.BindingFlags.InvokeMethod, null, mb, null) == 1;
		}

		/// <summary>
		/// Kept for the life of the process once a value is read. If the registry value is missing,
		/// the cache stays null and the lookup runs again next time.
		/// </summary>
		static string s_mainEnableMailRootPath = null;
		private string mainEnableMailRootPath
		{
			get
			{
				// The connector key is tried first. If it is absent, the Mail Root value of the
				// main key is used, and with neither key present a connect exception is thrown.
				if (s_mainEnableMailRootPath == null)
				{
					using (RegistryKey oKey = Registry.LocalMachine.OpenSubKey(MAIL_ENABLE_MAIL_ROOT))
					{
						if (oKey != null)
						{
							s_mainEnableMailRootPath = (string)oKey.GetValue("Mail Root Directory");
						}
						else
						{
							using (RegistryKey oKeyRoot = Registry.LocalMachine.OpenSubKey(MAIL_ENABLE_PATH))
							{
								if (oKeyRoot != null)
								{
									s_mainEnableMailRootPath = (string)oKeyRoot.GetValue("Mail Root");
								}
								else
								{
									throw new MailSrvProviderConnectException("Can not get Mail root path");
								}
							}
						}
					}
				}

				return s_mainEnableMailRootPath;
			}
		}

		/// <summary>
		/// Cached the same way as the mail root; null when the key or its Data Directory value is
		/// missing.
		/// </summary>
		static string s_mainEnableDataPath = null;
		private string mainEnableDataPath
		{
			get
			{
				if (s_mainEnableDataPath == null)
				{
					using (RegistryKey oKey = Registry.LocalMachine.OpenSubKey(MAIL_ENABLE_PATH))
					{
						s_mainEnableDataPath = oKey != null ? (string)oKey.GetValue("Data Directory") : null;
					}
				}

				return s_mainEnableDataPath;
			}
		}

		/// <summary>
		/// Restore writes into this folder, so a missing Inbox aborts the message with an account
		/// exception instead of creating the folder.
		/// </summary>
		private string getMailAccountInboxFolder(CMailAccount MailAccount)
		{
			string path = getMailAccountFolder(MailAccount);
			path = Path.Combine(path, "Inbox");
			if (!Directory.Exists(path))
				throw new MailSrvProviderAccounException(string.Format("Mail account folder {0} for mailbox {1} not found", path, MailAccount.DisplayName));

			return path;
		}

		/// <summary>
		/// A mail root that is relative, or rooted with a single backslash but not a UNC path, is
		/// placed under the data directory. Example: data "D:\Data" and root "\Postoffices" give
		/// "D:\Data\Postoffices", then "D:\Data\Postoffices\example.com\MAILROOT\john" for domain
		/// example.com and user john.
		/// </summary>
		private string getMailAccountFolder(CMailAccount MailAccount)
		{
			string path = mainEnableMailRootPath;
			if	((path.StartsWith(@"\") && !path.StartsWith(@"\\")) || !Path.IsPathRooted(path))
			{
				string s = mainEnableDataPath;
				// With no data directory, the relative root is used as it is.
				if (s != null)
				{
					if (path.StartsWith(@"\"))
						path = path.Substring(1);
					path = Path.Combine(s, path);
				}
			}

			path = Path.Combine(path, MailAccount.DomainName);
			path = Path.Combine(path, "MAILROOT");
			path = Path.Combine(path, MailAccount.UserNameWithoutDomain);

			return path;
		}

		/// <summary>
		/// Maps each ELEMENT's ID attribute to the text inside its FLAGSTATUS element, joining
		/// several FLAGSTATUS texts under one ID with spaces. A missing file gives an empty map,
		/// and a read error keeps whatever was collected before it.
		/// </summary>
		private StringDictionary loadMessageFlags(string path)
		{
			StringDictionary dict = new StringDictionary();

			path = Path.Combine(path, "_index.xml");
			if (File.Exists(path))
			{
				try
				{
					using (StreamReader rd = new StreamReader(path))
					{
						XmlTextReader xr = new XmlTextReader(rd);
						// A null resolver stops the reader from fetching external DTDs or
						// entities.
						xr.XmlResolver = null;

						string key = null;
						bool flags = false;
						while (xr.Read())
						{

							if (xr.NodeType == XmlNodeType.Element)
							{
								// Every element start clears the flag, so only text after a
								// FLAGSTATUS start tag, and before the next element starts, is
								// taken.
								flags = false;
								if (xr.Name == "ELEMENT")
								{
									key = xr.GetAttribute("ID");
								}

								if (xr.Name == "FLAGSTATUS")
								{
									flags = true;
								}
							}
							else if (xr.NodeType == XmlNodeType.EndElement)
							{
								// Leaving ELEMENT drops the key, so text outside any ELEMENT is
								// not recorded.
								if (xr.Name == "ELEMENT")
									key = null;
							}
							else if (xr.NodeType == XmlNodeType.Text)
							{
								if (flags && key != null)
								{
									if (dict.ContainsKey(key))
									{
										dict[key] += (" " + xr.Value);
									}
									else
									{
										dict.Add(key, xr.Value);
									}
								}
							}
						}				
					}
				}
				catch (Exception e)
				{
					MailLogger.IgnoreError(e);
				}
			}

			return dict;
		}

		/// <summary>
		/// Exports every .mai file in the folder, then recurses into subfolders, extending the IMAP
		/// path with each subfolder name through Path.Combine; Inbox and Work give Inbox\Work. The
		/// counters are passed by reference so the totals span the whole account.
		/// </summary>
		private void backupMessageFolder(CMailAccount MailAccount, CDumper Dumper, string path, string imapPath, ref int msgCount, ref int errCount)
		{
			MailLogger.Debug("Read folder content", path);
			StringDictionary dict = loadMessageFlags(path);

			string[] files = Directory.GetFiles(path, "*.mai");
			foreach (string fn in files)
			{
				// The count is raised before reading, so failed messages are numbered and counted
				// too.
				msgCount++;
				CheckBreak();

				try
				{
					// The file name without extension becomes the message id, while flags are
					// looked up by the full file name, such as "123.mai", to match the IDs in
					// _index.xml.
					CIMAP4MailMessage msg = new CIMAP4MailMessage(Path.GetFileNameWithoutExtension(fn));
					msg.LoadBodyFromFile(fn);
					msg.SetFolderName(imapPath);
					if (dict.ContainsKey(Path.GetFileName(fn)))
					{
						msg.MailMessageFlagsFromString(dict[Path.GetFileName(fn)]);
					}

					Dumper.DumpMessage(msg);
					LogMessageReaded(msgCount, MailAccount);
				}
				catch (Exception e)
				{
					// A failed message is logged and counted, and the rest of the folder is still
					// read.
					LogReadMessageFailed(msgCount, MailAccount);

					MailLogger.Error("MailEnableSrvProvider::DoBackupMessages", e.Message);
					errCount++;
					
				}
			}

			string[] subdirs = Directory.GetDirectories(path);
			foreach(string fn in subdirs)
			{
				backupMessageFolder(MailAccount, Dumper, fn, Path.Combine(imapPath, Path.GetFileName(fn)), ref msgCount, ref errCount);
			}
		}

		/// <summary>
		/// Only subfolders of the account folder are walked, and files at its top level are not
		/// read. Names are looked up in lowercase, so "Sent Items" exports as Outbox, "Deleted
		/// Items" as Trash, and Contacts is skipped.
		/// </summary>
		protected override void DoBackupMessages(CMailAccount MailAccount, CDumper Dumper)
		{
			int msgCount = 0;
			int errCount = 0;

			string path = getMailAccountFolder(MailAccount);

			string[] files = Directory.GetDirectories(path);
			foreach (string fn in files)
			{
				string imapPath = Path.GetFileName(fn);
				if (s_predifinedImapFoldersMapping.ContainsKey(imapPath.ToLower()))
					imapPath = s_predifinedImapFoldersMapping[imapPath.ToLower()];
				if (imapPath != null)
				{
					backupMessageFolder(MailAccount, Dumper, fn, imapPath, ref msgCount, ref errCount);
				}
			}

			// The count is logged before the error check, so it is reported even when the account
			// then fails.
			LogMessageCount(msgCount, MailAccount);

			if (errCount > 0)
			{
				// Raised only after all folders are read, so one bad message does not stop the
				// rest from being exported.
				throw new MailSrvProviderException(MailMsgMigrMng.Translator.Format("ERR_ACOUNT_HAS_ERROR", MailAccount));
			}
		}

		/// <summary>
		/// Writes one message as a .mai file in the account's Inbox, named by its UID when it has
		/// one.
		/// </summary>
		protected override void DoRestoreMessage(CMailAccount MailAccount, CMailMessage MailMessage)
		{
			string s = getMailAccountInboxFolder(MailAccount);

			string mfn = null;
			if (MailMessage.HasUID)
			{
				mfn = Path.Combine(s, MailMessage.GetValidFileNameUID()) + ".mai";
				// If a file with the UID name exists and CompareMessages matches it, the message
				// is logged as a duplicate and not written again.
				if (MailMessage.CompareMessages(mfn))
				{
					MailMessage.LogDuplicateMessage(MailAccount);
					return;
				}
			}

			if (mfn == null)
				mfn = Path.Combine(s, getMessageFileName());

			// When the chosen name is taken, the shared counter rises until a free import name is
			// found; with import1.mai and import2.mai present and a counter of 1, the file becomes
			// import3.mai. This also covers a UID name held by a different message.
			while (File.Exists(mfn))
			{
				m_messageCount++;
				mfn = Path.Combine(s, getMessageFileName());
			}

			// CreateNew throws if the file appeared after the check, rather than overwriting it.
			using(FileStream fs = new FileStream(mfn, FileMode.CreateNew))
			{
				byte[] ab = MailMessage.AsRfc822;
				fs.Write(ab, 0, ab.Length);
			}
		}

		public override void RegisterRestoredMessages(CMailAccount mailAccount)
		{
			// remove '_index.xml' files from mailaccount folder
			string msgsPath = getMailAccountFolder(mailAccount);
			MailLogger.Debug("Removing mail account IMAP index files from" + msgsPath);	
			// A failure is logged and rethrown, so the caller learns that the account's index
			// files were not fully removed.
			try
			{
				FileUtils.DeleteAllFileEntiresFromTree(getMailAccountFolder(mailAccount), "_index.xml");
			}
			catch (Exception e)
			{
				MailLogger.Error("Unable to remove some of mail account IMAP index files in " + msgsPath + ". Migrated messages will be inaccessible via IMAP ", e);
				throw;
			}
		}

		/// <summary>
		/// The name comes from the shared counter; a counter of 5 gives import5.mai.
		/// </summary>
		string getMessageFileName()
		{
			return "import" + m_messageCount.ToString() + ".mai";
		}

		/// <summary>
		/// For each account, the post office must already exist; a missing login is created with
		/// the account's password, its post office as account and status 1, and a missing mailbox
		/// is added. Failures are logged per account,
		/// and the loop goes on with the next one.
		/// </summary>
		protected override void DoRestoreAccounts(CAccountMng AccountMng)
		{
			// One object of each kind is reused for all accounts and reset before every lookup.
			object po = Activator.CreateInstance(postofficeClass);
			object lg = Activator.CreateInstance(loginClass);
			object mb = Activator.CreateInstance(mailboxClass);

			for (int i = 0; i < AccountMng.Count; i++)
			{
				try
				{
					resetPostofficeClass(po);
					postofficeClass.InvokeMember("Name", System.Reflection.BindingFlags.SetProperty, null, po, new object[] { AccountMng[i].DomainName });
					if ((int)postofficeClass.InvokeMember("GetPostoffice", System.Reflection.BindingFlags.InvokeMethod, null, po, null) == 1)
					{
						resetLoginClass(lg);
						// Logins are looked up by the full address, while the mailbox uses the
						// post office and the user name without its domain.
						loginClass.InvokeMember("UserName", System.Reflection.BindingFlags.SetProperty, null, lg, new object[] { AccountMng[i].UserNameWithDomain });
						if ((int)loginClass.InvokeMember("GetLogin", System.Reflection.BindingFlags.InvokeMethod, null, lg, null) != 1)
						{
							loginClass.InvokeMember("Password", System.Reflection.BindingFlags.SetProperty, null, lg, new object[] { AccountMng[i].UserPassword });
							loginClass.InvokeMember("Account", System.Reflection.BindingFlags.SetProperty, null, lg, new object[] { AccountMng[i].DomainName });
							loginClass.InvokeMember("Status", System.Reflection.BindingFlags.SetProperty, null, lg, new object[] { 1 });
							if ((int)loginClass.InvokeMember("AddLogin", System.Reflection.BindingFlags.InvokeMethod, null, lg, null) != 1)
								throw new MailSrvProviderException(string.Format("Failed to create {0} login", AccountMng[i].DisplayName));
							MailLogger.Info(string.Format("Login {0} was created", AccountMng[i].DisplayName));
						}

						resetMailboxClass(mb);
						setMailboxClass(mb, AccountMng[i].DomainName, AccountMng[i].UserNameWithoutDomain);
						if ((int)mailboxClass.InvokeMember("GetMailbox", System.Reflection.BindingFlags.InvokeMethod, null, mb, null) != 1)
						{
							if ((int)mailboxClass.InvokeMember("AddMailbox", System.Reflection.BindingFlags.InvokeMethod, null, mb, null) != 1)
								throw new MailSrvProviderException(string.Format("Failed to create {0} mailbox", AccountMng[i].DisplayName));
							MailLogger.Info(string.Format("Mailbox {0} was created", AccountMng[i].DisplayName));
						}
						else
						{
							MailLogger.Info(string.Format("Mailbox {0} already exists", AccountMng[i].DisplayName));
						}

					}
					else
					{
						// A missing post office is not created; the throw is caught below, so the
						// account is only logged as failed.
						throw new MailSrvProviderException(string.Format("Postoffice {0} for mailbox {1} not found", AccountMng[i].DomainName, AccountMng[i].DisplayName));
					}
				}
				catch (Exception e)
				{
					MailLogger.Error("MailEnableSrvProvider::DoRestoreAccounts", e.Message);
				}
			}
		}

		public override void CloseObjects()
		{

		}

		/// <summary>
		/// Stops five services of the server one after another through the base class helper.
		/// </summary>
		protected override void doStopMailServer()
		{
			stopMailServerService("MailEnable List Connector");
			stopMailServerService("MailEnable Mail Transfer Agent");
			stopMailServerService("MailEnable POP Service");
			stopMailServerService("MailEnable Postoffice Connector");
			stopMailServerService("MailEnable SMTP Connector");
		}

	}
}
