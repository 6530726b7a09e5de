/*
 * Models one mail account, its forwards, aliases, mailing list data and optional autoresponder,
 * and maps it to and from attributes on an Account XML element. ReadMailAccount and
 * WriteMailAccount are mirror images: the writer leaves out empty, default or non-positive values,
 * and the reader leaves defaults in place when an attribute is missing. Setters turn empty strings
 * into null, so "absent" always means null. Two parsers merge Plesk dump fragments into an
 * existing account, and CMailAccountComparer orders accounts by domain and then user name.
 */
using System;
using System.Collections;
using System.Xml;

namespace MailMsgMigrMng
{
	/// <summary>
	/// Autoresponder settings have no XML element of their own; they are written as attributes on
	/// the owning Account element.
	/// </summary>
	public class CMailAutoresponder
	{
		public const string Attribute_ArEnable = "ArEnable";
		public const string Attribute_ArSubject = "ArSubject";
		public const string Attribute_ArBody = "ArBody";
		public const string Attribute_ArReplyTo = "ArReplyTo";
		public const string Attribute_ArRedirTo = "ArRedirTo";
		public const string Attribute_ArDayLimit = "ArDayLimit";

		bool	m_enable;
		string	m_subject;
		string	m_body;
		string	m_replyto;
		string	m_redirto;
		int		m_daylimit;


		/// <summary>
		/// Is autoresponder enabled?
		/// </summary>
		public bool Enable
		{
			get{return m_enable;}
			set{m_enable = value;}
		}

		/// <summary>
		/// Subject.
		/// </summary>
		public string Subject
		{
			get{return m_subject;}
			set
			{
				// An empty subject is kept as null, so HasResponder and the writer treat it as
				// absent.
				if(value == string.Empty)
					value = null;
				m_subject = value;
			}
		}

		/// <summary>
		/// Text body.
		/// </summary>
		public string TextBody
		{
			get{return m_body;}
			set
			{
				if(value == string.Empty)
					value = null;
				m_body = value;
			}
		}

		/// <summary>
		/// What to use to replace sender in the autoresponder
		/// </summary>
		public string ReplyTo
		{
			get{return m_replyto;}
			set
			{
				m_replyto = CMailAccount.CheckEmail(value);
				if(m_replyto == string.Empty)
					m_replyto = null;
			}
		}

		/// <summary>
		/// To where redirect messages
		/// </summary>
		public string RedirectTo
		{
			get{return m_redirto;}
			set
			{
				m_redirto = CMailAccount.CheckEmail(value);
				if(m_redirto == string.Empty)
					m_redirto = null;
			}
		}

		/// <summary>
		/// Maximal number of autoresponder messages per day.
		/// 0 -- no limitation.
		/// 1 -- default value.
		/// </summary>
		public int DayLimit
		{
			// No range check is done here; the writer saves only positive values, and the reader
			// leaves 0 when the attribute is missing or cannot be parsed.
			get{return m_daylimit;}
			set{m_daylimit = value;}
		}

		/// <summary>
		/// Flag.
		/// </summary>
		public bool HasResponder
		{
			get
			{
				// Enable and DayLimit are ignored here, so a responder that is only switched on,
				// with no text or addresses, counts as none and is not written by
				// WriteMailAccount.
				return m_subject != null || m_body != null || ReplyTo != null || RedirectTo != null;
			}
		}

		internal static void WriteAutoresponder(CMailAutoresponder responder, XmlWriter XmlWriter)
		{
			// ArEnable is always written, as "true" or "false", because ReadAutoresponder creates
			// a responder only when this attribute is present.
			XmlWriter.WriteAttributeString(Attribute_ArEnable, responder.Enable.ToString().ToLower());
			if(responder.Subject != null)
				XmlWriter.WriteAttributeString(Attribute_ArSubject, responder.Subject);
			if(responder.TextBody != null)
				XmlWriter.WriteAttributeString(Attribute_ArBody, responder.TextBody);
			if(responder.ReplyTo != null)
				XmlWriter.WriteAttributeString(Attribute_ArReplyTo, responder.ReplyTo);
			if(responder.RedirectTo != null)
				XmlWriter.WriteAttributeString(Attribute_ArRedirTo, responder.RedirectTo);
			// A zero or negative limit is not written, so on reading it comes back as 0.
			if(responder.DayLimit > 0)
				XmlWriter.WriteAttributeString(Attribute_ArDayLimit, responder.DayLimit.ToString());
		}

		internal void WriteAutoresponder(XmlWriter XmlWriter)
		{
			CMailAutoresponder.WriteAutoresponder(this, XmlWriter);
		}

		internal static CMailAutoresponder ReadAutoresponder(XmlReader XmlReader)
		{
			CMailAutoresponder	responder = null;
			// A missing or empty ArEnable gives null, so the account has no responder object.
			string enable = XmlReader.GetAttribute(Attribute_ArEnable);
			if(enable != null && enable != string.Empty)
			{
				responder = new CMailAutoresponder();
				// These values are compared exactly as written, without trimming or lowercasing;
				// any other value leaves Enable false.
				if(enable == "true" || enable == "1" || enable == "-1" || enable == "t")
					responder.Enable = true;
				string daylimit = XmlReader.GetAttribute(Attribute_ArDayLimit);
				if(daylimit != null && daylimit != string.Empty)
				{
					try
					{
						responder.DayLimit = int.Parse(daylimit);
					}
					catch(Exception e)
					{
						// An unparsable day limit is only logged at debug level, and DayLimit
						// stays 0.
						MailLogger.Debug("autoresponder daylimit failed", e.Message);
					}
				}
				// Reading through the setters applies their rules, so empty attributes become null
				// and addresses go through CheckEmail.
				responder.Subject = XmlReader.GetAttribute(Attribute_ArSubject);
				responder.TextBody = XmlReader.GetAttribute(Attribute_ArBody);
				responder.RedirectTo = XmlReader.GetAttribute(Attribute_ArRedirTo);
				responder.ReplyTo = XmlReader.GetAttribute(Attribute_ArReplyTo);
			}
			return responder;
		}
	}

	/// <summary>
	/// One mail address: an ordinary mailbox, a forwarding group, or a mailing list, where a
	/// non-null admin mail marks a list and the list members are kept in the forward string.
	/// </summary>
	public class CMailAccount
	{
		public const string Node_Account = "Account";
		public const string Node_Accounts = "Accounts";

		public const string Attribute_Account_Name="Name";
		public const string Attribute_Account_Pwd="Pwd";

		public const string Attribute_Domain = "Domain";
		public const string Attribute_Forward = "Forward";
		public const string Attribute_MailAlias = "MailAlias";
		public const string Attribute_ForwardEnabled = "ForwardEnabled";
		public const string Attribute_MailQuota = "MailQuota";
		public const string Attribute_MailGroup = "MailGroup";
		public const string Attribute_MailListAdmin = "MailListAdmin";
		public const string Attribute_StoredDomain = "StoredDomain";
		public const string Attribute_PostBox = "Postbox";
		
		// mail boxes
		string m_userName;
		string m_userPassword;
		string m_domain;              // primary domain.
		string m_forward;				// "forward" is a list of addresses separated by ';'
		string m_mailAlias;
		bool m_forwardEnabled;
		/// <summary>
		/// -1 means no quota is known; the writer outputs only values greater than 0.
		/// </summary>
		long m_quota = -1;
		bool m_isGroup;
		bool m_postBox = true;		// default value.

		// mail lists
		string m_mailListEMail;

		// autoresponder
		CMailAutoresponder	m_responder;

		// PSA name of original mail domain.
		string m_StoredDomainName;


		/// <summary>
		/// Returns true if the XmlReader is poisioned on mail account node.
		/// </summary>
		/// <param name="XmlReader">XmlReader.</param>
		/// <returns>True if the XmlReader is poisioned on mail account node.</returns>
		public static bool IsMailAccountNode(XmlReader XmlReader)
		{
			// A null reader throws instead of returning false.
			if(XmlReader == null)
				throw new ArgumentNullException("XmlReader");
			return XmlReader.NodeType == XmlNodeType.Element && XmlReader.Name == Node_Account;
		}

		/// <summary>
		/// Returns null when the reader is not on an Account element. A missing Name or Pwd
		/// attribute makes GetAttribute return null, and the constructor then throws
		/// ArgumentNullException.
		/// </summary>
		public static CMailAccount ReadMailAccount(XmlReader XmlReader)
		{
			if(IsMailAccountNode(XmlReader))
			{
				CMailAccount ret = new CMailAccount(
					XmlReader.GetAttribute(Attribute_Account_Name),
					XmlReader.GetAttribute(Attribute_Account_Pwd),
					XmlReader.GetAttribute(Attribute_Domain)
				);

				// The stored domain is kept only when it is non-empty; otherwise StoredDomainName
				// falls back to DomainName.
				string storedDomainName = XmlReader.GetAttribute( Attribute_StoredDomain );
				if ( storedDomainName != null && storedDomainName != string.Empty )
				{
					ret.m_StoredDomainName = storedDomainName;
				}

				string forward = XmlReader.GetAttribute(Attribute_Forward);
				if (forward != null && forward != String.Empty)
					ret.Forward = forward;

				string mailAlias = XmlReader.GetAttribute(Attribute_MailAlias);
				if (mailAlias != null && mailAlias != String.Empty)
					ret.MailAlias = mailAlias;

				string f_enabled = XmlReader.GetAttribute(Attribute_ForwardEnabled);
				if(f_enabled != null && f_enabled != string.Empty)
				{
					// The value is trimmed and lowercased first, so "True" from bool.ToString or "
					// 1 " both turn forwarding on; anything else leaves it false.
					f_enabled = f_enabled.Trim().ToLower();
					if(f_enabled == "true" || f_enabled == "1" || f_enabled == "-1" || f_enabled == "t")
						ret.ForwardEnabled = true;
				}

				String Value = XmlReader.GetAttribute(Attribute_MailGroup);
				if (Value != null && Value != String.Empty)
				{
					Value = Value.Trim().ToLower();
					if(Value == "true" || Value == "1" || Value == "-1" || Value == "t")
						ret.IsGroup = true;
				}

				string mailQuota = XmlReader.GetAttribute(Attribute_MailQuota);
				if (mailQuota != null && mailQuota != String.Empty)
				{
					// If parsing fails, the default of -1 is kept and the failure is only logged
					// at debug level.
					try	{ret.MailQuota = Int64.Parse(mailQuota);}
					catch(Exception e) {MailLogger.Debug("Mail quota parse failed.", e.Message);}
				}

				Value = XmlReader.GetAttribute(Attribute_MailListAdmin);
				if (Value != null && Value != String.Empty)
					ret.MailListAdminMail = Value;

				Value = XmlReader.GetAttribute(Attribute_PostBox);
				// Only "false", "0" or "f", ignoring case for the letters, clear PostBox; this
				// matches the "False" that WriteMailAccount writes, and a missing attribute keeps
				// the default of true.
				if ( Value != null && (Value.ToLower()=="false" || Value =="0" || Value.ToLower()=="f"))
				{
					ret.PostBox = false;
				}

				// Read autoresponder
				ret.m_responder = CMailAutoresponder.ReadAutoresponder(XmlReader);

				// Position exactly on next element, because mail messages
				// reading is done this way.
				do{XmlReader.Read();}while(XmlReader.NodeType != XmlNodeType.Element && !XmlReader.EOF);
				return ret;
			}
			return null;
		}

		/// <summary>
		/// Writes Mail account information.
		/// </summary>
		/// <param name="MailAccount">Mail account.</param>
		/// <param name="XmlWriter">XmlWriter object.</param>
		/// <param name="EndElement">Write end element?</param>
		public static void WriteMailAccount(CMailAccount MailAccount, XmlWriter XmlWriter, bool EndElement)
		{
			// Same as the four-argument overload with useStorageName false, so the real domain
			// goes into Domain and any stored name into StoredDomain.
			WriteMailAccount(MailAccount, XmlWriter, EndElement, false);
		}

		/// <summary>
		/// Writes Mail account information.
		/// </summary>
		/// <param name="MailAccount">Mail account.</param>
		/// <param name="XmlWriter">XmlWriter object.</param>
		/// <param name="EndElement">Write end element?</param>
		public static void WriteMailAccount(CMailAccount MailAccount, XmlWriter XmlWriter, bool EndElement, bool useStorageName)
		{
			if(MailAccount == null)
				throw new ArgumentNullException("MailAccount");
			if(XmlWriter == null)
				throw new ArgumentNullException("XmlWriter");
			XmlWriter.WriteStartElement(CMailAccount.Node_Account);
			XmlWriter.WriteAttributeString(CMailAccount.Attribute_Account_Name, MailAccount.UserName);
			XmlWriter.WriteAttributeString(CMailAccount.Attribute_Account_Pwd, MailAccount.UserPassword);

			// Example with domain "a.com" and stored name "a1.com": if useStorageName is false,
			// Domain="a.com" and StoredDomain="a1.com" are written; if it is true, only
			// Domain="a1.com" is written and the real domain is dropped.
			bool	domainStored = false;
			if (MailAccount.m_StoredDomainName != null && MailAccount.m_StoredDomainName != string.Empty)
			{
				if ( useStorageName )
				{
					XmlWriter.WriteAttributeString(CMailAccount.Attribute_Domain,        MailAccount.m_StoredDomainName);
					domainStored = true;
				}
				else
				{
					XmlWriter.WriteAttributeString(CMailAccount.Attribute_StoredDomain, MailAccount.m_StoredDomainName);
				}
			}

			if ( !domainStored  && MailAccount.m_domain != null && MailAccount.m_domain != string.Empty )
			{
				XmlWriter.WriteAttributeString(CMailAccount.Attribute_Domain,        MailAccount.m_domain);
			}

			if (MailAccount.Forward != null)
			{
				XmlWriter.WriteAttributeString(CMailAccount.Attribute_Forward, MailAccount.Forward);
				// ForwardEnabled is written only together with Forward, so a list or mailbox with
				// no forward addresses reads back with this flag, and so MailListEnabled, false.
				XmlWriter.WriteAttributeString(CMailAccount.Attribute_ForwardEnabled, MailAccount.ForwardEnabled.ToString());
			}
			if (MailAccount.MailAlias != null)
				XmlWriter.WriteAttributeString(CMailAccount.Attribute_MailAlias, MailAccount.MailAlias);
			// The default of -1 and a quota of 0 are both left out.
			if (MailAccount.MailQuota > 0)
				XmlWriter.WriteAttributeString(CMailAccount.Attribute_MailQuota, MailAccount.MailQuota.ToString());
			// IsGroup is also true for mailing lists, so lists write MailGroup as well; reading it
			// back sets the stored group flag.
			if (MailAccount.IsGroup)
				XmlWriter.WriteAttributeString(CMailAccount.Attribute_MailGroup, MailAccount.IsGroup.ToString());
			if (MailAccount.IsMailList)
				XmlWriter.WriteAttributeString(CMailAccount.Attribute_MailListAdmin, MailAccount.MailListAdminMail);

			if (MailAccount.PostBox==false)
				XmlWriter.WriteAttributeString(CMailAccount.Attribute_PostBox, MailAccount.PostBox.ToString());

			// Responder attributes must be written before the element is closed and before any
			// child content. When EndElement is false, the caller can add children such as
			// messages and close the element itself.
			if(MailAccount.HasResponder)
				MailAccount.Responder.WriteAutoresponder(XmlWriter);

			if(EndElement)
				XmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Reads mail boxes data from Plesk dump.
		/// </summary>
		/// <param name="Xml">xml string.</param>
		internal void readMailBoxDataFromPleskDump(string Xml)
		{
			// Merges a Plesk XML fragment into this account rather than replacing its data:
			// addresses are appended, flags are only ever set to true, and the password is
			// overwritten.
			System.IO.StringReader strReader = new System.IO.StringReader(Xml);
			XmlTextReader reader = new XmlTextReader(strReader);
			// A null XmlResolver stops the reader from loading external entities or DTDs named in
			// the fragment.
			reader.XmlResolver = null;
			while(reader.Read())
			{
				if(reader.NodeType == XmlNodeType.Element)
				{
					if(reader.Name == "MailBox")
					{
						string redirect = reader.GetAttribute("redirect");
						// "true" is compared ignoring case; a missing or other value leaves
						// ForwardEnabled as it was and does not reset it.
						if(redirect != null && redirect.ToLower() == "true")
							ForwardEnabled = true;

						// AddForward ignores null and empty input, so a MailBox with no redir_addr
						// adds nothing.
						AddForward(reader.GetAttribute("redir_addr"));

						redirect = reader.GetAttribute("mail_group");
						if(redirect != null && redirect.ToLower() == "true")
							IsGroup = true;

						redirect = reader.GetAttribute("autoresponder");
						if(redirect != null && redirect.ToLower() == "true")
							Responder.Enable = true;
						redirect = reader.GetAttribute("mbox_quota");
						if(redirect != null)
						{
							// If parsing fails, the previous quota is kept and the failure is
							// logged at debug level.
							try{MailQuota = Int64.Parse(redirect);}
							catch(Exception e) {MailLogger.Debug("Mail quote parse error", e.Message);}
						}
					}
					else if(reader.Name == "Account")
					{
						UserPassword = reader.GetAttribute("password");
					}
					else if(reader.Name == "MailRedir")
					{
						AddForward(reader.GetAttribute("address"));
					}
					else if(reader.Name == "MailAlias")
					{
						AddMailAlias(reader.GetAttribute("alias"));
					}
					else if(reader.Name == "MailRespond")
					{
						string enable = reader.GetAttribute("respon");
						if(enable != null && enable.ToLower() == "true")
							Responder.Enable = true;
						// Later MailRespond elements overwrite earlier ones, and empty attributes
						// become null through the setters.
						Responder.Subject = reader.GetAttribute("subject");
						Responder.TextBody = reader.GetAttribute("text");
					}
					else if(reader.Name == "RespForward")
						Responder.RedirectTo = reader.GetAttribute("address");
				}
			}
		}

		/// <summary>
		/// Reads mail list data from Plesk dump.
		/// </summary>
		/// <param name="Xml">xml string.</param>
		internal void readMailListDataFromPleskDump(string Xml)
		{
			System.IO.StringReader strReader = new System.IO.StringReader(Xml);
			XmlTextReader reader = new XmlTextReader(strReader);
			reader.XmlResolver = null;
			while(reader.Read())
			{
				if(reader.NodeType == XmlNodeType.Element)
				{
					if (reader.Name == "MailList")
					{
						string str = reader.GetAttribute("status");
						// A missing status or "0" means enabled, and any other value disables the
						// list.
						MailListEnabled = str == null || str == "0";
						// An empty admin mail is turned into "postmaster", which sets a non-null
						// admin and so makes IsMailList true.
						SetMailListAdminMail(string.Empty);
					}
					else if (reader.Name == "MailListMember")
					{
						// Members are added to the forward string through AddForward, separated by
						// semicolons.
						AddMailListAddress(reader.GetAttribute("e_mail"));
					}
				}
			}
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="UserName">User name with or without domain part.</param>
		/// <param name="UserPassword">Password.</param>
		/// <param name="Domain">Domain. Can be null.</param>
		public CMailAccount(string UserName, string UserPassword, string Domain)
		{
			// Name and password must not be null, but an empty password is allowed; Domain may be
			// null, and then DomainName is taken from the part after '@' in the user name.
			if(UserName == null)
				throw new ArgumentNullException("UserName");
			if(UserPassword == null)
				throw new ArgumentNullException("UserPassword");

			this.m_userName = UserName;
			this.m_userPassword = UserPassword;
			this.m_domain = Domain;
		}

		/// <summary>
		/// Cuts out mail address from user email address.
		/// Throws away user name and DNS name.
		/// </summary>
		/// <param name="address">Email address.</param>
		/// <returns>Email address without user name.</returns>
		public static string CheckEmail(string address)
		{
			if(address == null)
				return address;
			// If '>' is missing or comes before '<', the brackets are kept. Example: "a@x; b@y"
			// becomes "a@x", and "  c@z " is trimmed to "c@z".
			int pos = address.IndexOf('<');
			if(pos >= 0)
			{
				int endpos = address.IndexOf('>', pos);
				if(endpos > pos)
					address = address.Substring(pos + 1, endpos - pos - 1);
			}
			pos = address.IndexOf(';');
			if(pos >= 0)
				address = address.Substring(0, pos);
			address = address.Trim();
			return address;
		}

		/// <summary>
		/// User name with or without domain part.
		/// </summary>
		public string UserName
		{
			get{return m_userName;}
			set{m_userName = value;}
		}

		/// <summary>
		/// User passwrod. May be empty string.
		/// </summary>
		public string UserPassword
		{
			get{return m_userPassword;}
			set{m_userPassword = value;}
		}

		/// <summary>
		/// Display name, used in migrator's / dump / backup engine's GUI
		/// </summary>
		public string DisplayName
		{
			get { return UserNameWithDomain; }
		}

		/// <summary>
		/// Name of domain, as stored in Plesk DB. It could be changed
		/// after restore in order to avoid domain name collisions.
		/// </summary>
		public string StoredDomainName
		{
			get 
			{
				// A non-empty stored name wins, otherwise DomainName is used, so callers always
				// get a usable domain.
				if ( m_StoredDomainName != null && m_StoredDomainName != string.Empty )
				{
					return m_StoredDomainName;
				}
				return DomainName;
			}
		}

		/// <summary>
		/// Splits user name into account name and domain name.
		/// </summary>
		public static void SplitMailAccount(string uName, out string UserName, out string DomainName)
		{
			// The split is made at the first '@': "a@b@c" gives user "a" and domain "b@c", and
			// "joe" gives user "joe" with an empty domain.
			int i = uName.IndexOf("@");
			if(i < 0)
			{
				DomainName = string.Empty;
				UserName = uName;
				return;
			}
			DomainName = uName.Substring(i + 1, uName.Length - (i + 1));
			UserName = uName.Substring(0, i);
		}

		/// <summary>
		/// Splits user name into account name and domain name.
		/// </summary>
		private void splitMailAccount(out string UserName, out string DomainName)
		{
			SplitMailAccount ( m_userName, out UserName, out DomainName );
		}

		/// <summary>
		/// Mail domain.
		/// </summary>
		public string DomainName
		{
			get
			{
				// An explicit domain wins over the '@' part of the user name; if there is neither,
				// an empty string is returned.
				if(m_domain != null && m_domain != String.Empty)
					return m_domain;
				string UserName, domain;
				splitMailAccount(out UserName, out domain);
				return domain;
			}
			set
			{
				string oldDomain = this.DomainName.ToLower();

				if(m_domain != null && m_domain != String.Empty)
					m_domain = value;
				string UserName, DomainName;
				splitMailAccount(out UserName, out DomainName);
				if(DomainName != string.Empty && DomainName.ToLower() == oldDomain)
					m_userName = UserName + '@' + value;
				if(this.DomainName.ToLower() != value.ToLower())
					m_domain = value;
			}
		}

		/// <summary>
		/// User name without domain name part.
		/// </summary>
		public string UserNameWithoutDomain
		{
			get
			{
				string UserName, Domain;
				splitMailAccount(out UserName, out Domain);
				return UserName;
			}
		}

		/// <summary>
		/// Gets user name, including domain name part.
		/// </summary>
		public string UserNameWithDomain
		{
			get
			{
				if(this.UserName.IndexOf('@') < 0 && this.DomainName != String.Empty)
					return this.UserName + '@' + this.DomainName;
				return this.UserName;
			}
		}

		/// <summary>
		/// Returns user name as it was stored in Plesk DB ( With information about
		/// stored domain name ).
		/// </summary>
		public string StoredUserNameWithDomain
		{
			get
			{
				if ( m_StoredDomainName == null || m_StoredDomainName == string.Empty )
				{
					return UserNameWithDomain;
				}
				return UserNameWithoutDomain + '@' + m_StoredDomainName;
			}
		}

		/// <summary>
		/// Forward address. If contains more than one address then separated by ';'.
		/// </summary>
		public string Forward
		{
			get{return m_forward;}
			set
			{
				// An empty string is stored as null, which makes WriteMailAccount leave out both
				// Forward and ForwardEnabled.
				if(value == String.Empty)
					value = null;
				m_forward = value;
			}
		}

		/// <summary>
		/// Adds another forward address.
		/// </summary>
		/// <param name="Forward">Address</param>
		public void AddForward(string Forward)
		{
			// Each address is cleaned by CheckEmail and then added after a semicolon; for example,
			// "a@x" followed by "<b@y>" gives "a@x;b@y". Duplicates are not filtered out.
			Forward = CheckEmail(Forward);
			if(Forward == null || Forward.Trim() == string.Empty)
				return;
			if(m_forward == null)
			{
				m_forward = Forward.Trim();
				return;
			}
			m_forward += ";" + Forward.Trim();
		}

		/// <summary>
		/// Mail aliases
		/// </summary>
		public string MailAlias
		{
			get{return m_mailAlias;}
			set
			{
				if(value == String.Empty)
					value = null;
				m_mailAlias = value;
			}
		}

		/// <summary>
		/// Appends mail alias.
		/// </summary>
		/// <param name="MailAlias">Mail alias name.</param>
		public void AddMailAlias(string MailAlias)
		{
			// Works like AddForward: the alias is cleaned, empty input is ignored, and aliases are
			// joined with semicolons.
			MailAlias = CheckEmail(MailAlias);
			if(MailAlias == null || MailAlias.Trim() == string.Empty)
				return;
			if(this.m_mailAlias == null)
			{
				this.m_mailAlias = MailAlias.Trim();
				return;
			}
			m_mailAlias += ";" + MailAlias.Trim();
		}

		/// <summary>
		/// Forward enable status.
		/// </summary>
		public bool ForwardEnabled
		{
			get{return m_forwardEnabled;}
			set{m_forwardEnabled = value;}
		}

		/// <summary>
		/// Mail quota.
		/// </summary>
		public long MailQuota
		{
			get{return m_quota;}
			set{m_quota = value;}
		}

		/// <summary>
		/// Get/Set mail group status.
		/// </summary>
		public bool IsGroup
		{
			get
			{
				// A mailing list always counts as a group, whatever the stored group flag says.
				if(IsMailList)
					return true;
				return m_isGroup;
			}
			set
			{
				m_isGroup = value;
			}
		}

		public override bool Equals(object obj)
		{
			// Two accounts are equal when their domain fields match ignoring case (both null counts
			// as a match) and their user names match ignoring case; null or another type gives
			// false. The domain field is compared, not DomainName.
			CMailAccount anotherAccount = (obj as CMailAccount);
			
			if (anotherAccount != null)
			{
				if (	this.m_domain != null 
					&& anotherAccount.m_domain != null 
					&& this.m_domain.ToLower() != anotherAccount.m_domain.ToLower()
					)
					return false;

				if ((this.m_domain == null) != (anotherAccount.m_domain == null))
					return false;

				return	anotherAccount.UserName.ToLower() == this.UserName.ToLower();
			}
			
			return false;
		}

		/// <summary>
		/// Is post box.
		/// </summary>
		public bool PostBox
		{
			get
			{
				return m_postBox;
			}
			set
			{
				m_postBox = value;
			}
		}
		public override int GetHashCode()
		{
			// The hash is built from the combined user name and domain in lower case, as Equals
			// ignores their case.
			return this.UserNameWithDomain.ToLower().GetHashCode();
		}

		// Mail Lists

		public string MailListAdminMail
		{
			get
			{
				return m_mailListEMail;
			}
			set
			{
				// A value that is empty or only whitespace is stored as null, which makes
				// IsMailList false.
				m_mailListEMail = value;
				if(m_mailListEMail != null && m_mailListEMail.Trim() == String.Empty)
					m_mailListEMail = null;
			}
		}

		public void SetMailListAdminMail(string mail)
		{
			// A null or blank address becomes "postmaster", so this call always turns the account
			// into a mailing list.
			mail = CheckEmail(mail);
			if (mail == null || mail == String.Empty)
				mail = "postmaster";

			MailListAdminMail = mail;
		}

		public bool IsMailList
		{
			get
			{
				// Having an admin mail is the only thing that marks an account as a mailing list.
				return m_mailListEMail != null;
			}
		}

		public bool MailListEnabled
		{
			get
			{
				// Uses the same field as ForwardEnabled, so changing one changes the other.
				return m_forwardEnabled;
			}
			set
			{
				m_forwardEnabled = value;
			}
		}

		public string MailListAddress
		{
			get
			{
				// List members are the same data as Forward, so they are written and read as the
				// Forward attribute.
				return Forward;
			}
			set
			{
				Forward = value;
			}
		}

		public void AddMailListAddress(string MailListAddress)
		{
			AddForward(MailListAddress);
		}

		public bool HasResponder
		{
			get
			{
				// Does not create a responder; it is true only when one exists and has a subject,
				// body or address.
				return m_responder != null && m_responder.HasResponder;
			}
		}

		public CMailAutoresponder Responder
		{
			get
			{
				// Created on first access, so reading Responder always gives an object, while
				// HasResponder stays false until its fields are set.
				if(m_responder == null)
					m_responder = new CMailAutoresponder();
				return m_responder;
			}
		}
	}

	public class CMailAccountComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			string ds1 = ((CMailAccount)x).DomainName;
			string ds2 = ((CMailAccount)y).DomainName;
			int	cmp = ds1.CompareTo(ds2);
			if(cmp == 0)
			{
				string us1 = ((CMailAccount)x).UserName;
				string us2 = ((CMailAccount)y).UserName;
				cmp = us1.CompareTo(us2);
			}
			return cmp;
		}
	}
}
