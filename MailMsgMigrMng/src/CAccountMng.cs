/*
 * Holds the migration's mailbox list and moves it between XML forms: it reads accounts from a
 * panel dump file or from account XML, and writes them back as an Accounts element or a string.
 * Every way in goes through Add, so the duplicate check there applies to every source. Sort,
 * KillDuplicates, Find and GetDomainList work on the same lazily created list. GetDomainList
 * groups accounts into DomainInfo objects, and WriteDomainInfo writes those groups out. Read
 * errors in the dump path are passed to MailLogger.
 */
using System;
using System.Collections;
using System.Xml;


using  ForeignMigratorCore.Logger;

namespace MailMsgMigrMng
{
	/// <summary>
	/// Список почтовых ящиков.
	/// </summary>
	public class CAccountMng
	{
		/// <summary>
		/// Created by the first Add and set back to null by Clear; null means an empty list, and
		/// Count and Sort treat it that way.
		/// </summary>
		private ArrayList m_list;
		public CAccountMng()
		{
		}

		/// <summary>
		/// Количество почтовых ящиков в списке.
		/// </summary>
		public int Count
		{
			get
			{
				if(m_list == null)
				{
					return 0;
				}
				else
				{
					return m_list.Count;
				}
			}
		}

		/// <summary>
		/// Возвращает почтовый ящик по его позиции в списке почтовых ящиков.
		/// </summary>
		public CMailAccount this[int Index]
		{
			get
			{
				// There is no null check here, so reading an item before any Add or after Clear
				// fails; callers loop only up to Count.
				return (CMailAccount)m_list[Index];
			}
		}

		/// <summary>
		/// Добавляет почтовый ящик в список почтовых ящиков.
		/// </summary>
		/// <param name="MailAccount">Почтовый ящик, который надо добавить.</param>
		public void Add(CMailAccount MailAccount)
		{
			if(MailAccount == null)
			{
				throw new ArgumentNullException(" MailAccount");
			}
			if(m_list == null)
			{
				m_list = new ArrayList();
			}
			// ArrayList.IndexOf compares with Equals, so an account equal to one already listed is
			// dropped without any signal.
			if(m_list.IndexOf(MailAccount) < 0)
			{
                m_list.Add(MailAccount);
			}
		}

		/// <summary>
		/// Добавляет почтовый ящик в список почтовых ящиков.
		/// </summary>
		/// <param name="UserName"></param>
		/// <param name="UserPassword"></param>
		/// <param name="Domain"></param>
		/// <returns></returns>
		public CMailAccount Add(string UserName, string UserPassword, string Domain)
		{
			CMailAccount MailAccount;
			MailAccount = new CMailAccount(UserName, UserPassword, Domain);
			this.Add(MailAccount);

			// The returned object is the new one even when an equal account was already listed and
			// this one was not added.
			return MailAccount;
		}

		/// <summary>
		/// Считывает список почтовых ящиков из файла, полученного командой pleskmgr package dump.
		/// </summary>
		/// <param name="FileName"></param>
		public void AddFromPleskDump(string FileName)
		{
			// A null or empty name, or a file that does not exist, makes the method return without
			// adding anything or logging.
			if((FileName != null) && (FileName != String.Empty) && (System.IO.File.Exists(FileName)))
			{
				try
				{
					using(System.IO.StreamReader Reader = new System.IO.StreamReader(FileName))
					{
                        XmlTextReader xmlReader = new XmlTextReader(Reader);
						// A null resolver keeps the reader from loading external DTDs or entities
						// referenced by the dump.
						xmlReader.XmlResolver = null;

						// Holds the dom_name of the enclosing Domain element; MailList and MailBox
						// elements met while this is null are skipped.
						string CurrentDomain = null;
						// Set after ReadOuterXml, which leaves the reader on the node that follows
						// the element; that node is then handled without another Read.
						bool NextNodeRead = false;
						while(NextNodeRead || xmlReader.Read())
						{
							NextNodeRead = false;
							MailLogger.Debug(xmlReader.NodeType.ToString(), xmlReader.Name);
							if(xmlReader.NodeType == XmlNodeType.Element)
							{
								switch(xmlReader.Name)
								{
									case "Domain":
										CurrentDomain = xmlReader.GetAttribute("dom_name");
										break;
									case "MailList":
										{
											if(CurrentDomain != null)
											{
												CMailAccount MailList = new CMailAccount(xmlReader.GetAttribute("name"), String.Empty, CurrentDomain);
												// ReadOuterXml consumes the whole element with its
												// children, so elements nested inside never reach
												// this switch.
												MailList.readMailListDataFromPleskDump(xmlReader.ReadOuterXml());
												NextNodeRead = true;
												Add(MailList);
											}
										}
										break;
									case "MailBox":
										{
											if(CurrentDomain != null)
											{
												CMailAccount MailBox = new CMailAccount(xmlReader.GetAttribute("mail_name"), String.Empty, CurrentDomain);
												MailBox.readMailBoxDataFromPleskDump(xmlReader.ReadOuterXml());
												NextNodeRead = true;
												Add(MailBox);
											}
										}
										break;
								}
							}
							else
							{
								if(xmlReader.NodeType == XmlNodeType.EndElement)
								{
									if(xmlReader.Name == "Domain")
									{
										// Resetting on the closing tag keeps later entries from
										// being assigned to a domain that has already ended.
										CurrentDomain = null;
									}
								}
							}
						}
					}
				}
				catch(Exception e)
				{
					// The error is logged and not rethrown, and accounts added before the failure
					// stay in the list.
					MailLogger.HandleException(e, false, true);
				}
			}
		}

		/// <summary>
		/// Удаляет почтовый ящик из списка.
		/// </summary>
		/// <param name="MailAccount"></param>
		public void Remove(CMailAccount MailAccount)
		{
			if(m_list != null)
			{
				m_list.Remove(MailAccount);
			}
		}

		/// <summary>
		/// Устанавливает список почтовых ящиков в пустое состояние.
		/// </summary>
		public void Clear()
		{
			// Dropping the list rather than emptying it means the next Add builds a fresh
			// ArrayList.
			m_list = null;
		}

		/// <summary>
		/// Считывает список почтовых ящиков из полученной строки XML.
		/// </summary>
		/// <param name="XmlCommand">Строка XML.</param>
		public void LoadFrom(string XmlCommand)
		{
			if(XmlCommand == null)
			{
				throw new ArgumentNullException("XmlCommand");
			}

			System.IO.StringReader Reader = new System.IO.StringReader(XmlCommand);

			XmlTextReader XmlReader = new XmlTextReader(Reader);
			XmlReader.XmlResolver = null;
			// New accounts are appended to the current list and not replacing it. The loop ends
			// only because each pass moves the reader, either through ReadMailAccount or through
			// Read.
			while(!XmlReader.EOF)
			{
				if(CMailAccount.IsMailAccountNode(XmlReader))
				{
					Add(CMailAccount.ReadMailAccount(XmlReader));
				}
				else
				{
					XmlReader.Read();
				}
			}
		}

		/// <summary>
		/// Считывает список почтовых ящиков из полученного считывателя XML.
		/// </summary>
		/// <param name="reader">Считыватель XML.</param>
		public void LoadFrom(XmlTextReader reader)
		{
			if(reader == null)
			{
				throw new ArgumentNullException("reader");
			}

			// Reads to the end of the given reader, so any content after the accounts in the same
			// stream is consumed too.
			while(!reader.EOF)
			{
				if(CMailAccount.IsMailAccountNode(reader))
				{
					Add(CMailAccount.ReadMailAccount(reader));
				}
				else
				{
					reader.Read();
				}
			}
		}

		/// <summary>
		/// Записывает список почтовых ящиков в указанный писатель XML.
		/// </summary>
		/// <param name="writer">Писатель XML.</param>
		public void SaveToXml(XmlWriter writer)
		{
			if(writer == null)
			{
				throw new ArgumentNullException("writer");
			}
			
			// An empty list still produces an empty Accounts element.
			writer.WriteStartElement("Accounts");
			
			// Цикл по списку почтовых ящиков.
			for(int i=0; i<this.Count; i++)
			{
				// Запись почтового ящика.
				CMailAccount.WriteMailAccount(this[i], writer, true);
			}
			
			writer.WriteEndElement();
		}


		/// <summary>
		/// Возвращает строку XML, соответствующую данному объекту.
		/// </summary>
		/// <returns>Строка XML.</returns>
		public string SaveToString()
		{
			System.IO.StringWriter Writer = new System.IO.StringWriter();
            XmlTextWriter wr = new XmlTextWriter(Writer);
			
			this.SaveToXml(wr);

			// Flush pushes buffered output into the StringWriter before ToString. No
			// WriteStartDocument is called, so the result has no XML declaration.
			wr.Flush();
			wr.Close();

			return Writer.ToString();
		}

		/// <summary>
		/// Сортирует список почтовых ящиков по имени и домену.
		/// </summary>
		public void Sort()
		{
			if(m_list != null)
			{
				m_list.Sort(new CMailAccountComparer());
			}
		}

		/// <summary>
		/// Возвращает массив объектов, содержащих информацию о домене и количестве почтовых ящиков в нём
		/// </summary>
		public DomainInfo[] GetDomainList()
		{
			Hashtable DomainInfo = new Hashtable();
			int i;
			for(i=0; i<this.Count; i++)
			{
				string DomainName = this[i].DomainName;
				DomainInfo Info = null;
				if(!DomainInfo.ContainsKey(DomainName.ToLower()))
				{
					Info = new MailMsgMigrMng.DomainInfo(DomainName);
					DomainInfo.Add(DomainName.ToLower(), Info);
				}
				else
				{
					Info = (MailMsgMigrMng.DomainInfo)DomainInfo[DomainName.ToLower()];
				}
				Info.AddAccount(this[i]);
			}
			MailMsgMigrMng.DomainInfo[] domains = new MailMsgMigrMng.DomainInfo[DomainInfo.Count];
			// Hashtable values have no defined order, so the array order does not follow list
			// order.
			DomainInfo.Values.CopyTo(domains, 0);
			return domains;
		}

		/// <summary>
		/// Записывает список доменов в указанный писатель XML.
		/// </summary>
		/// <param name="writer">Писатель XML.</param>
		public int WriteDomainInfo(XmlWriter writer)
		{
			if(writer == null)
			{
				throw new ArgumentNullException("writer");
			}
			DomainInfo[] domains = this.GetDomainList();
			
			// Цикл по списку доменов.
			for(int i=0; i<domains.Length; i++)
			{
				// Запись информации о домене.
				writer.WriteStartElement("domain");
				writer.WriteAttributeString("name", domains[i].DomainName);
				writer.WriteAttributeString("count", domains[i].Count.ToString());
				writer.WriteEndElement();
			}
			// The domain elements are written as siblings with no wrapper, and the return value
			// tells the caller how many there were.
			return domains.Length;
		}

		/// <summary>
		/// Устраняет "дубликаты" в списке почтовых ящиков
		/// </summary>
		public void KillDuplicates()
		{
			for(int i=0; i<this.Count; i++)
			{
				int j = i+1;
				// j is not advanced after a removal, because the next element shifts into position
				// j. For [A, B, A2] with A2 equal to A, i=0 checks B and then A2.
				while(j < this.Count)
				if((this[j].Equals(this[i])))
				{
					this.Remove(this[j]);
				}
				else
				{
					j++;
				}
			}
		}

		/// <summary>
		/// Ищет почтовый ящик по его имени в заданном домене
		/// </summary>
		public CMailAccount Find(string UserName, string DomainName)
		{
			if(UserName == null)
			{
				throw new ArgumentNullException("UserName");
			}
			
			if(DomainName == null)
			{
				string UsrName;
				string DomName;
				// A null domain lets the caller pass a full address; its user and domain parts
				// are used for matching.
				CMailAccount.SplitMailAccount(UserName, out UsrName, out DomName);
				if((DomName != null) && (DomName != String.Empty))
				{
					UserName = UsrName;
					DomainName = DomName;
				}
			}
			
			// Matching ignores case and compares user names without their domain part. If no
			// domain could be found, DomainName stays null, nothing matches, and the method
			// returns null.
			for(int i=0; i<this.Count; i++)
			if((this[i].UserNameWithoutDomain.ToLower() == UserName.ToLower()) &&
				(DomainName!=null) && (this[i].DomainName.ToLower() == DomainName.ToLower()))
			{
				return this[i];
			}
			return null;
		}
	}

	/// <summary>
	/// Accounts of one domain, as built by GetDomainList; Count is 0 until AddAccount is called.
	/// </summary>
	public class DomainInfo
	{
		private string m_domain;
		private ArrayList m_accounts;
		public DomainInfo(string DomainName)
		{
			m_domain = DomainName;
		}

		public void AddAccount(CMailAccount MailAccount)
		{
			if(m_accounts == null)
			{
				m_accounts = new ArrayList();
			}
			// This uses the same Equals-based duplicate check as CAccountMng.Add.
			if(m_accounts.IndexOf(MailAccount) < 0)
			{
				m_accounts.Add(MailAccount);
			}
		}

		public string DomainName
		{
			get
			{
				return m_domain;
			}
		}

		public int Count
		{
			get
			{
				if (m_accounts == null)
				{
					return 0;
				}
				else
				{
					return m_accounts.Count;
				}
			}
		}
		/// <summary>
		/// Возвращает ящик по индексу
		/// </summary>
		public CMailAccount this[int Index]
		{
			get
			{
				return (CMailAccount)m_accounts[Index];
			}
		}
	}
}
