/*
 * Backs up mail accounts and their messages through registered mail server providers, and restores
 * them from the resulting dump. Backup first fills the shared account list through
 * doBackupMailAccounts, optionally drops whole domains with SelectDomains, then writes each
 * account through a CXmlDumper or CFileDumper chosen from configuration. Restore reads accounts
 * back with a DumperReader, filters them against the account list when that list is not empty, and
 * sends each message to a named provider or to one found by search, optionally trying a separate
 * IMAP instance first. Every provider used is remembered and closed when the operation ends, and
 * errors are counted per account so one failing account does not stop the rest.
 */
namespace MailMsgMigrMng {
    using System.IO;
    using System.Text;
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Xml;

    using Legacy;
    using System.Diagnostics;
    using ForeignMigratorCore;

    /// <summary>
    /// Содержит описание класса с основным функционалом, выполняемым при бэкапе и восстановлении.<br></br>
    /// Generic class with main backup and restore functionality.
    /// </summary>
    [System.CLSCompliant(false)]
    public class MailMigratorMng {
        /// <summary>
        /// Делегат, вызываемый перед восстановлением аккаунтов из бэкапа<br></br>
        /// Delegate, invoked before restoring accounts from backup
        /// </summary>
        public OnRestoreMailAccountContent m_OnRestoreMailAccountContent;
        /// <summary>
        /// Делегат, вызываемый для информирования о начале бэкапа одного из аккаунтов<br></br>
        /// Delegate, invoked to inform about start of backup of an account
        /// </summary>
        public OnBackupMailAccountContentStart m_OnBackupMailAccountContentStart;
        /// <summary>
        /// Делегат, вызываемый для информирования об окончании бэкапа одного из аккаунтов<br></br>
        /// Delegate, invoked to inform about end of backup of an account
        /// </summary>
        public OnBackupMailAccountContentEnd m_OnBackupMailAccountContentEnd;

        /// <summary>
        /// Break flag shared by all instances, created once by the static constructor and polled by
        /// WantBreakProcess; it stays null if creation fails.
        /// </summary>
        static private ManualResetEvent m_event;
        /// <summary>
        /// Providers on which objects were opened during the current operation, filled by
        /// addUsedProviders and emptied by closeUsedProviders at the end of each backup or restore
        /// step.
        /// </summary>
        private ArrayList m_usedProviders = new ArrayList();
        /// <summary>
        /// Account list shared by the public methods: account backup fills it, SelectDomains trims
        /// it, and message backup and restore walk it in index order.
        /// </summary>
        private CAccountMng m_accountMng = new CAccountMng();
        /// <summary>
        /// Separate IMAP provider instance created on first use by restoreUsingImap and kept for
        /// the manager's lifetime, so its parameters are loaded only once.
        /// </summary>
        private MailSrvProvider m_imapProvider = null;
        static MailMigratorMng() {
            // A failure here is logged and swallowed so the type still loads; m_event then stays
            // null and WantBreakProcess always reports no break.
            try {
                m_event = WinAPI.CreateManualResetEvent("mailmigrmngfinishevent", false);
            } catch (Exception e) {
                MailLogger.HandleException(e, false, true);
            }
        }
        /// <summary>
        /// Перезагружает список провайдеров без остановки запущенных<br></br>
        /// Loads list of providers without stop running ones
        /// </summary>
        public static void ReloadProviders() {
            MailSrvProvider.LoadMailProviders(null, true);
        }
        /// <summary>
        /// Доступен ли один или несколько агентов, способных выполнить бэкап<br></br>
        /// True when one of agent is available and support backup
        /// </summary>
        public static bool HasInformationForBackup {
            get {
                // Returns at the first loaded provider that supports either account or message
                // backup; null slots are skipped, so with no providers the answer is false.
                for (int i = 0; i < MailSrvProvider.ProvidersCount; i++) {
                    MailSrvProvider provider = MailSrvProvider.GetProvider(i, true);
                    if (provider != null) {
                        if (provider.CanBackupAccounts || provider.CanBackupMessages) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Доступен ли хотя бы один агент, способный сделать резервную копии аккаунта<br></br>
        /// True when at least one agent is available and can do backup of accounts
        /// </summary>
        public static bool HasBackupProvidersWithBackupAccount {
            get {
                // Only account backup counts here, so a provider that backs up messages alone does
                // not make this true.
                for (int i = 0; i < MailSrvProvider.ProvidersCount; i++) {
                    MailSrvProvider provider = MailSrvProvider.GetProvider(i, true);
                    if (provider != null && provider.CanBackupAccounts) {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Удаляет всю информацию об аккаунтах<br></br>
        /// Clears all infromation about accounts
        /// </summary>
        public void Clear() {
            m_accountMng.Clear();
        }
        /// <summary>
        /// Добавляет запись об аккаунте <br></br> <br></br>
        /// Add mail account info.
        /// </summary>
        /// <param name="Name" locid="ReturnValueParameterForAddMailAccount_Name">Имя аккаунта в формате адреса (включая домен)<br></br>
        /// name of account as email address name (with domain name)</param>
        /// <param name="Password" locid="ReturnValueParameterForAddMailAccount_Password">Пароль аккаунта. <nobr>Параметр</nobr> может иметь значение NULL<br></br>
        /// account password. Parameter can be NULL</param>
        public void AddMailAccount(string Name, string Password) {
            m_accountMng.Add(Name, Password, null);
        }
        /// <summary>
        /// Добавляет запись об аккаунте <br></br> <br></br>
        /// Add mail account info.
        /// </summary>
        /// <param name="Name" locid="ReturnValueParameterForAddMailAccount_Name">Имя аккаунта в формате адреса (включая домен)<br></br>
        /// name of account as email address name (with domain name)</param>
        /// <param name="Password" locid="ReturnValueParameterForAddMailAccount_Password">Пароль аккаунта. <nobr>Параметр</nobr> может иметь значение NULL<br></br>
        /// account password. Parameter can be NULL.</param>
        /// <param name="DomainName" locid="ReturnValueParameterForAddMailAccount_DomainName">Имя домена<br></br>
        /// domain name</param>
        public void AddMailAccount(string Name, string Password, string DomainName) {
            m_accountMng.Add(Name, Password, DomainName);
        }
        /// <summary>
        /// Разбирает xml с описанием аккаунтов и добавляет или заменяет информацию по аккаунтам<br></br>
        /// <nobr>Parse</nobr> xml with accounts info and add or replace accounts info
        /// </summary>
        /// <param name="AccountsXml" locid="ReturnValueParameterForSetMailAccounts_AccountsXml">Строка с xml.
        /// Параметр может иметь значение <code>NULL</code>, в этом случае, вся информация об аккаунтах будет удалена<br></br>
        /// string with xml. Parameter can be <code>NULL</code>. In this case all accounts information will be removed</param>
        /// <seealso cref="GetMailAccounts"/>

        public void SetMailAccounts(string AccountsXml) {
            // A null string empties the list instead of failing; any other string goes to
            // LoadFrom, which adds or replaces entries.
            if (AccountsXml == null) {
                m_accountMng.Clear();
            }
            else {
                m_accountMng.LoadFrom(AccountsXml);
            }
        }
        /// <summary>
        /// Получает xml-строку с информацией по всем известным аккаунтам<br></br>
        /// get xml-string with infromation about all existing accounts
        /// </summary>
        /// <returns>Строка с xml</returns>
        /// <seealso cref="SetMailAccounts"/>
        public string GetMailAccounts() {
            return m_accountMng.SaveToString();
        }
        /// <summary>
        /// Выполняет бэкапирование аккаунтов. Список аккаунтов для бэкапирования формируется при помощи вызова CMailMigratorMng.SetMailAccounts.<br></br>
        /// Agent export mail accounts. List of account for backup are defined using CMailMigratorMng.SetMailAccounts
        /// </summary>
        /// <seealso cref="SetMailAccounts"/>
        public void BackupMailAccounts() {
            // A null provider name makes doBackupMailAccounts ask every loaded provider that can
            // back up accounts.
            BackupMailAccounts(null);
        }
        /// <summary>
        /// Выполняет бэкапирование аккаунтов при помоши указанного провайдера.<br></br>
        /// Список аккаунтов для бэкапирования формируется при помощи CMailMigratorMng.SetMailAccounts.<br></br>
        /// Agent export mail accounts using specified provider<br></br>
        /// List of account for backup are defined using CMailMigratorMng.SetMailAccounts
        /// </summary>
        /// <param name="ProviderIdString">Идентификаор агента<br></br>
        /// Provider Id string</param>
        public void BackupMailAccounts(string ProviderIdString) {
            doBackupMailAccounts(this.m_accountMng, ProviderIdString);
        }
        /// <param name="DumpFile">Путь к файлу бэкапа Zalnotor<br></br>
        /// Path to Zalnotor backup file</param>
        /// <summary>
        /// Получает информацию об аккаунтах из файла zalnotor-бэкапа. Получается список UserIDs и PIDs<br></br>
        /// Мэп не полный, но его необходимо добавить в бэкап при помощи CMailMigratorMng.SetMailAccounts<br></br>
        /// get information about accounts from zalnotor backup file. The method <nobr>extracts</nobr> users ID and
        /// PID information.<br></br>
        /// Mapping is not complited. CMailMigratorMng.SetMailAccounts method should call with result of this method before backing up
        /// </summary>
        public void AddMailAccountInfoFromZalnotorDump(string DumpFile) {
            this.m_accountMng.AddFromPleskDump(DumpFile);
        }
        /// <summary>
        /// Сохраняет текущий список известных аккаунтов как команду бэкапа в файл<br></br>
        /// Saves current information about accounts to file as backup command
        /// </summary>
        /// <returns>true - если информация была сохранена<br></br>
        /// true when info is saved</returns>
        public bool SaveCurrentMailAccountInfoAsBackupCommand() {
            // The name carries the current local date as yyyyMMdd, so a second save on the same
            // day overwrites the first file in the configuration directory.
            string AccountInfoFileName = Path.Combine(MailMigratorConfig.MailMigratorConfigDirectory, $"accounts.{DateTime.Now:yyyyMMdd}.xml");
            using (StreamWriter sw = new StreamWriter(AccountInfoFileName)) {
                sw.Write(this.m_accountMng.SaveToString());
            }

            MailLogger.Info($"Mail accounts info saved to file '{AccountInfoFileName}'.");

            // True is returned whenever execution gets here; a failure to create or write the file
            // comes out as an exception, never as false.
            return true;
        }
        /// <summary>
        /// Останавливает все запущенные провайдеры<br></br>
        /// Stops all running providers.
        /// </summary>
        public static void StopMailServers() {
            MailSrvProvider.StopRegistedMailServers();
        }
        /// <summary>
        /// Получает список известных доменов. Вызывать лучше после CMailMigratorMng.BackupMailAccounts<br></br>
        /// get list of currently known domains (use after CMailMigratorMng.BackupMailAccounts)
        /// </summary>
        /// <returns>Строка со списком доменов. имена доменов разделены запятой<br></br>
        /// string with list of domains, comma-separated</returns>
        public string GetDomainsInfo() {
            // res starts as null so the first domain gets no leading comma; for domains A and B
            // the result is "A,B", and with no domains the method returns null rather than an
            // empty string.
            string res = null;
            foreach (DomainInfo dmn in this.m_accountMng.GetDomainList()) {
                if (res != null) {
                    res += ',' + dmn.DomainName;
                }
                else {
                    res = dmn.DomainName;
                }
            }

            return res;
        }
        /// <summary>
        /// Получает список известных доменов. Вызывать лучше после CMailMigratorMng.BackupMailAccounts<br></br>
        /// get list of currently known domains (use after CMailMigratorMng.BackupMailAccounts)
        /// </summary>
        /// <returns>Строка xml со списком доменов<br></br>
        /// string with xml, containing list of domains.</returns>
        public string GetDomainsInfoAsXml() {
            StringWriter sw = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(sw);
            writer.WriteStartDocument();
            writer.WriteStartElement("Accounts");
            // The client attribute is written empty here; AddClientToDomainsInfo can later wrap
            // the same content again with a client name.
            writer.WriteAttributeString("client", string.Empty);

            // WriteDomainInfo reports how many domain entries it wrote; with none the method
            // returns null instead of an Accounts element without children.
            if (this.m_accountMng.WriteDomainInfo(writer) <= 0) {
                return null;
            }

            writer.WriteEndElement();
            writer.WriteEndDocument();

            writer.Flush();
            writer.Close();

            return sw.ToString();
        }
        /// <summary>
        /// Добавляет имя клиента к строке информации о доменах<br></br>
        /// Add client name to domains info string
        /// </summary>
        /// <returns>Строка информации с добавленным именем клиента<br></br>
        /// string with info and client name added to it</returns>
        public static string AddClientToDomainsInfo(string DomainInfo, string ClientAccount) {
            // Null arguments become empty strings, so an empty DomainInfo yields an Accounts
            // element carrying only the given client and no content.
            if (ClientAccount == null) {
                ClientAccount = string.Empty;
            }
            if (DomainInfo == null) {
                DomainInfo = string.Empty;
            }
            if (DomainInfo != string.Empty) {
                StringReader sr = new StringReader(DomainInfo);
                DomainInfo = string.Empty;
                XmlTextReader reader = new XmlTextReader(sr);
                // ReadInnerXml moves the reader past the element it returns, so the loop goes on
                // after it; the content of several Accounts elements is concatenated in document
                // order and anything outside them is dropped.
                while (reader.Read()) {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "Accounts") {
                        DomainInfo += reader.ReadInnerXml();
                    }
                }
            }

            // Any client attribute in the input is discarded; only the inner content is reused
            // under the new client value.
            return string.Format("<{0} client=\"{1}\">{2}</{0}>", "Accounts", System.Security.SecurityElement.Escape(ClientAccount), DomainInfo);
        }
        /// <summary>
        /// Устанавливает параметры работы провайдера<br></br>
        /// Set parameters of provider's work
        /// </summary>
        /// <param name="ProviderName">Идентификатор провайдера<br></br>
        /// Provider ID string</param>
        /// <param name="ParameterNames">Массив с именами параметров<br></br>
        /// Names of parameters</param>
        /// <param name="ParameterValues">Массив со значениями параметров<br></br>
        /// Parameters's values</param>
        /// <returns>Возвращает true в случае успешного выполнения<br></br>
        /// Return true in success case</returns>
        public static bool SetMailProviderParameters(string ProviderName, string[] ParameterNames, string[] ParameterValues) {
            // This lookup passes false, unlike the provider loops that pass true; an unknown name
            // is logged and reported as false instead of throwing.
            MailSrvProvider provider = MailSrvProvider.GetProvider(ProviderName, false);
            if (provider != null) {
                provider.LoadParameters(ParameterNames, ParameterValues);
                return true;
            }

            MailLogger.Error($"Cannot SetMailProviderParameters. Unknown provider '{ProviderName}'.");
            return false;
        }
        /// <summary>
        /// Укащывает какие домены будут сохранены в бэкап-файл и над какими выполнять восстановление<br></br>
        /// Specified what domain will be dump in a backup file and on what domains will be performed restore
        /// </summary>
        /// <param name="Domains">Список доменов<br></br>
        /// list of domains</param>
        /// <seealso cref="GetDomainsInfo"/>
        public void SelectDomains(string[] Domains) {
            // A null or empty selection keeps every domain; it does not mean that no domain is
            // selected.
            if (Domains == null || Domains.Length == 0) {
                return;
            }

            // Each known domain whose name matches no entry of Domains, compared without regard to
            // case, loses all its accounts; with selection {A} and known domains A and B, only the
            // accounts of B are removed.
            foreach (DomainInfo domainInfo in m_accountMng.GetDomainList()) {
                bool notFound = true;
                foreach (var domainName in Domains) {
                    if (string.Compare(domainName, domainInfo.DomainName, true) == 0) {
                        notFound = false;
                        break;
                    }
                }
                if (notFound) {
                    MailLogger.Debug($"Domain '{domainInfo.DomainName}' does not selected for migraion. Excluded.");
                    for (int i = 0; i < domainInfo.Count; i++) {
                        m_accountMng.Remove(domainInfo[i]);
                    }
                }
            }
        }
        /// <summary>
        /// Выполняет бэкап сообщений известных аккаунтов<br></br>
        /// Performs backup messages for known accounts
        /// </summary>
        /// <param name="dumpDesc">Обьект с описанием файла для сохранения резервной копии<br></br>
        /// Object with file dump description</param>
        /// <seealso cref="ForeignMigratorCore.DumpDescription"/>
        /// <seealso cref="BackupMailAccounts"/>
        public void BackupMessages(ForeignMigratorCore.DumpDescription dumpDesc) {
            // The default backup provider comes from configuration; a null or empty value there
            // makes doDumpAccount search the providers for each account.
            BackupMessages(dumpDesc, MailMigratorConfig.DefaultBackupProvider);
        }
        /// <summary>
        /// Выполняет бэкап сообщений известных аккаунтов<br></br>
        /// Performs backup messages for known accounts
        /// </summary>
        /// <param name="dumpDesc">Обьект с описанием файла для сохранения резервной копии<br></br>
        /// Object with file dump description</param>
        /// <param name="ProviderIdString">Имя провайдера для резервного копирования<br></br>
        /// Provider ID string</param>
        /// <seealso cref="ForeignMigratorCore.DumpDescription"/>
        /// <seealso cref="BackupMailAccounts"/>
        public void BackupMessages(ForeignMigratorCore.DumpDescription dumpDesc, string ProviderIdString) {
            doBackupMessages(dumpDesc, this.m_accountMng, ProviderIdString);
        }
        /// <summary>
        /// Восстанавливет аккаунты и их сообщения из файла бэкапа<br></br>
        /// Restore accounts and messages from backup file
        /// </summary>
        /// <param name="dumpDesc">Обьект с описанием файла с резервной копией<br></br>
        /// Object with backup description</param>
        public void RestoreMessages(ForeignMigratorCore.DumpDescription dumpDesc) {
            RestoreMessages(dumpDesc, MailMigratorConfig.DefaultRestoreProvider);
        }
        /// <summary>
        /// Восстанавливет аккаунты и их сообщения из файла бэкапа (выполняется только, если выполнялось MailMsgMigrMng.MailMigratorMng.BackupMessages)<br></br>
        /// Restore accounts and messages from backup file (only works when 
        /// MailMsgMigrMng.MailMigratorMng.BackupMessages was called)
        /// </summary>
        /// <param name="dumpDesc">Обьект с описанием файла с резервной копией<br></br>
        /// Object with backup description</param>
        /// <param name="ProviderIdString">Имя провайдера для восстановления<br></br>
        /// Provider ID String for restoring</param>
        public void RestoreMessages(ForeignMigratorCore.DumpDescription dumpDesc, string ProviderIdString) {
            doRestoreMessages(dumpDesc, this.m_accountMng, ProviderIdString);
        }
        /// <summary>
        /// Восстанавливет аккаунты и их сообщения из файла бэкапа для явно заданных аккаунтов<br></br>
        /// Restore accounts and messages from backup file using accounts Id map
        /// </summary>
        /// <param name="dumpDesc">Обьект с описанием файла с резервной копией<br></br>
        /// Object with backup description</param>
        /// <param name="AccountMng">Обьект с описанием списка аккаунтов<br></br>
        /// Object with list of accounts info</param>
        /// <param name="ProviderIdString">Имя провайдера для восстановления<br></br>
        /// Provider ID String for restoring</param>
        public void RestoreMessages(DumpDescription dumpDesc, CAccountMng AccountMng, string ProviderIdString) {
            // This overload restores against a caller-supplied list and rejects null explicitly;
            // the other overloads use the instance's own list.
            if (AccountMng == null) {
                throw new ArgumentNullException("AccountMng");
            }
            this.doRestoreMessages(dumpDesc, AccountMng, ProviderIdString);
        }

        /// <summary>
        /// Проверяет состояние флага, сигнализирующего о принудительном прерывании. Не подходит для однопоточных приложений
        ///Check flag of break from client. Should be used in multithreading mode
        /// </summary>
        public static bool WantBreakProcess() {
            // Waits zero milliseconds, so it polls without blocking; a manual-reset event keeps
            // answering true once signalled until it is reset.
            return m_event != null && m_event.WaitOne(0, true);
        }

        /// <summary>
        /// [Пере] определяет что проиводить в случае наступления ошибки
        /// </summary>
        /// <param name="provider">Провайдер</param>
        /// <param name="e">Возникшая ошибка</param>
        /// <returns>true - можно продолжить работу, false - нужно остановиться<br></br>
        /// true - in can continue message storing
        /// false - cannot continue message storing, backup for the account must be aborted</returns>
        private bool canContinueRestore(MailSrvProvider provider, Exception e) {
            // A given provider decides first through CanCotinueWork; a
            // MailSrvProviderUserBreakException stops work in any case, and with a null provider
            // it is the only exception that does.
            if (provider != null) {
                if (!provider.CanCotinueWork(e)) {
                    return false;
                }
            }
            if (e is MailSrvProviderUserBreakException) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Получает провайдер по его имени.<br></br>
        /// Retreive provider by its name
        /// </summary>
        /// <param name="ProvideridString">Имя провайдера<br></br>
        /// Provider's name</param>
        /// <returns>Провайдера или null<br></br></returns>
        protected MailSrvProvider getProviderByIdString(string ProvideridString) {
            // Unlike the static GetProvider, an unknown name throws here, so every path that takes
            // an explicit provider name fails at once instead of skipping work.
            MailSrvProvider provider = MailSrvProvider.GetProvider(ProvideridString, false);
            if (provider == null) {
                throw new Exception($"Unknown provider '{ProvideridString}'");
            }
            return provider;
        }
        /// <summary>
        /// Determine could be done continue dump after not fatal error or not<br></br>
        /// [Пере] определяет что проиводить в случае наступления ошибки
        /// </summary>
        /// <param name="provider">Провайдер</param>
        /// <param name="e">Возникшая ошибка</param>
        /// <returns>true - можно продолжить работу, false - нужно остановиться<br></br>
        /// true - in can continue message storing
        /// false - cannot continue message storing, backup for the account must be aborted</returns>
        protected bool canContinueDump(MailSrvProvider provider, Exception e) {
            // doBackupMessages calls this with a null provider, so there only a user break ends
            // the account loop.
            if (provider != null) {
                if (!provider.CanCotinueWork(e)) {
                    return false;
                }
            }
            if (e is MailSrvProviderUserBreakException) {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Закрывает объекты на провайдерах<br></br>
        /// Close provider objects
        /// </summary>
        private void closeUsedProviders() {
            try {
                // Each CloseObjects failure is logged and ignored so the remaining providers are
                // still closed; the list is cleared in finally even if enumeration throws, so the
                // next operation starts empty.
                foreach (MailSrvProvider provider in m_usedProviders) {
                    try {
                        provider.CloseObjects();
                    }
                    catch (Exception e) {
                        MailLogger.IgnoreError(e);
                    }
                }
            }
            finally {
                m_usedProviders.Clear();
            }
        }
        /// <summary>
        /// Добавляет объект в список провайдеров, на которых были открыты объекты<br></br>
        /// Add provider to list of providers that must be closed their opened objects
        /// </summary>
        private void addUsedProviders(MailSrvProvider provider) {
            // Null is ignored and a provider already listed is not added again, so
            // closeUsedProviders closes each provider once per operation.
            if (provider != null && !this.m_usedProviders.Contains(provider)) {
                this.m_usedProviders.Add(provider);
            }
        }

        /// <summary>
        /// Выполняет бэкап аккаунтов. Список аккаунтов можно получить через CMailMigratorMng.GetMailAccounts.<br></br>
        /// Exports accounts. The list of accounts can be defined using CMailMigratorMng.GetMailAccounts
        /// </summary>
        /// <param name="accountMng">Объект с информацией об аккаунтах<br></br>
        /// Object with information about accounts</param>
        /// <param name="ProviderIdString">Имя провайдера для выполнения операции<br></br>
        /// Provider's name for doing operation</param>
        /// <seealso cref="GetMailAccounts"/>
        public void doBackupMailAccounts(CAccountMng accountMng, string ProviderIdString) {
            try {
                // Null and empty both mean that no specific provider was asked for.
                if (ProviderIdString != null && ProviderIdString != string.Empty) {
                    // An unknown name throws here, outside the inner catch, so after the finally
                    // closes providers the exception reaches the caller and KillDuplicates is
                    // skipped.
                    MailSrvProvider provider = this.getProviderByIdString(ProviderIdString);
                    if (provider.Available) {
                        if (provider.CanBackupAccounts) {
                            try {
                                this.addUsedProviders(provider);
                                // A failure of the named provider is logged, not rethrown, so
                                // KillDuplicates still runs on whatever the list holds.
                                provider.BackupAccounts(accountMng);
                            }
                            catch (Exception e) {
                                MailLogger.HandleException(e, false, true);
                            }
                        }
                        else {
                            MailLogger.Warning($"Provider '{ProviderIdString}' cannot backup account list.");
                        }
                    }
                    else {
                        MailLogger.Warning($"Provider '{ProviderIdString}' is not available. Cannot backup accounts.");
                    }
                }
                else {
                    // Without a name every loaded provider that can back up accounts is asked in
                    // turn, not only the first, so all their accounts gather in one list; one
                    // provider's failure is logged and the rest still run.
                    for (int i = 0; i < MailSrvProvider.ProvidersCount; i++) {
                        MailSrvProvider provider = MailSrvProvider.GetProvider(i, true);
                        if (provider != null && provider.CanBackupAccounts) {
                            try {
                                this.addUsedProviders(provider);
                                provider.BackupAccounts(accountMng);
                            }
                            catch (Exception e) {
                                MailLogger.HandleException(e, false, true);
                            }
                        }
                    }
                }
            }
            finally {
                this.closeUsedProviders();
            }

            // Runs on the merged list only when no exception escaped above, and after the
            // providers have been closed.
            accountMng.KillDuplicates();
        }
        /// <summary>
        /// Выполняет дамп почтовой информации для указанного документа<br></br>
        /// Do backup mail info for specified dump file
        /// </summary>
        /// <param name="dumpDesc">Объект с описанием файла<br></br>
        /// Object with file info</param>
        /// <param name="AccountMng">Объект с информацией об аккаунтах<br></br>
        /// Object with account info</param>
        /// <param name="ProviderIdString">Имя провайдера для выполнения операции<br></br>
        /// Provider's name for doing operation</param>
        protected void doBackupMessages(ForeignMigratorCore.DumpDescription dumpDesc, CAccountMng AccountMng, string ProviderIdString) {
            int errClounter = 0;
            try {
                if (dumpDesc != null) {
                    // The flag is set before any account is dumped; doRestoreMessages later
                    // returns early for a dump whose flag is false.
                    ForeignMigratorCore.MailMigratorParameters param = ForeignMigratorCore.MailMigratorParameters.GetMailMigratorParameters(dumpDesc);
                    param.MailBackupDone = true;
                }

                MailLogger.Admin(Translator.Format("MAIL_ACCOUNTS_DUMP_STARTED", AccountMng.Count));
                CDumper dumper;

                // Only "xml" in any letter case selects the XML dumper; any other value, null
                // included, selects the file dumper.
                if (string.Compare(MailMigratorConfig.DumperType, "xml", true) == 0) {
                    dumper = new CXmlDumper(dumpDesc);
                }
                else {
                    dumper = new CFileDumper(dumpDesc);
                }

                // The dump folder is created when missing, before BeginDump starts writing.
                if (!Directory.Exists(dumper.DumpFolder)) {
                    Directory.CreateDirectory(dumper.DumpFolder);
                }

                dumper.BeginDump(false);

                try {
                    // Accounts go in list index order; the start and end callbacks bracket each
                    // account, including one that failed, but the end callback is skipped for the
                    // account whose error breaks the loop.
                    for (int i = 0; i < AccountMng.Count; i++) {
                        if (m_OnBackupMailAccountContentStart != null) {
                            m_OnBackupMailAccountContentStart(this, AccountMng[i]);
                        }
                        try {
                            // The break check runs before each account, and whatever it throws
                            // goes through the same catch as a dump failure.
                            MailSrvProvider.CheckBreak();
                            doDumpAccount(dumper, AccountMng[i], ProviderIdString);
                        }
                        catch (Exception e) {
                            errClounter++;
                            MailLogger.Admin(Translator.Format("ERR_ACOUNT_HAS_ERROR", AccountMng[i].UserName), e.Message);
                            // The registered error wraps the original exception with the account
                            // name, so the error list shows which account failed.
                            MailLogger.RegisterError(new Exception(Translator.Format("ERR_ACOUNT_HAS_ERROR", AccountMng[i].UserName), e));
                            MailLogger.HandleException(e, false, true);
                            // Only a user break stops the loop; the counter is then raised to the
                            // account total, so with 10 accounts and 2 errors so far it becomes 2
                            // + (10 - 2) = 10 and the summary reports every account as failed.
                            if (!canContinueDump(null, e)) {
                                MailLogger.Admin("ERR_CANNOT_CONTINUE_BACKUP", e.Message);
                                errClounter += AccountMng.Count - errClounter;
                                break;
                            }
                        }
                        if (m_OnBackupMailAccountContentEnd != null) {
                            m_OnBackupMailAccountContentEnd(this, AccountMng[i]);
                        }
                    }
                }
                finally {
                    // EndDump runs even when the loop breaks or an exception escapes, so the dump
                    // is always closed before the outer finally closes the providers.
                    dumper.EndDump();
                }
            }
            finally {
                MailLogger.Admin(Translator.GetString("MAIL_ACCOUNTS_DUMP_FINISHED"));
                this.closeUsedProviders();
            }

            // The error summary is written only when at least one account failed, giving the
            // failure count against the account total.
            if (errClounter > 0) {
                MailLogger.Admin(Translator.Format("ERR_MAIL_MIGRATION_HAS_ERRORS", errClounter, AccountMng.Count));
            }
        }
        /// <summary>
        /// Выполняет резервное копирование данных информации для одного аккаунта
        /// </summary>
        /// <param name="dumper">Используемый объект для дампирования</param>
        /// <param name="MailAccount">Обьект с описанием аккаунта</param>
        protected void doDumpAccount(CDumper dumper, CMailAccount MailAccount, string ProviderIdString) {
            // BeginDumpAccount runs before any check and EndDumpAccount runs in finally, so every
            // account, even one skipped below, is opened and closed in the dump.
            dumper.BeginDumpAccount(MailAccount);

            try {
                // Each of these three checks skips the account with a log line and no exception,
                // so doBackupMessages does not count a skipped account as an error.
                if (!dumper.CanProcessAccount(MailAccount)) {
                    MailLogger.Debug($"Cannot process mail account {MailAccount.DisplayName}.");
                    return;
                }
                if (!NameRules.IsCorrectDomainName(MailAccount.DomainName)) {
                    MailLogger.Warning($"Cannot backup mail account {MailAccount.DisplayName}. Domain name is invalid for Zalnotor.");
                    return;
                }
                if (MailAccount.IsGroup) {
                    MailLogger.Warning($"Cannot backup mail account {MailAccount.DisplayName}. Account is a group");
                    return;
                }
                
                // With SkipBackupMailMessages set, the account entry written by BeginDumpAccount
                // still appears in the dump but no messages follow it.
                if (MailMigratorConfig.SkipBackupMailMessages == false)
                {
                    if (ProviderIdString != null && ProviderIdString != string.Empty)
                    {
                        // A named provider that is unavailable or cannot back up messages only
                        // logs a warning, so the account is left without messages and no error is
                        // counted.
                        MailSrvProvider provider = this.getProviderByIdString(ProviderIdString);
                        if (provider.Available)
                        {
                            if (provider.CanBackupMessages)
                            {
                                this.addUsedProviders(provider);
                                provider.BackupMessages(MailAccount, dumper);
                            }
                            else
                            {
                                MailLogger.Warning($"Provider '{ProviderIdString}' cannot backup mail mesages.");
                            }
                        }
                        else
                        {
                            MailLogger.Warning($"Provider '{ProviderIdString}' is not available. Cannot backup messages.");
                        }
                    }
                    else
                    {
                        bool dumped = false;
                        // First pass: only providers that can check accounts and confirm this one
                        // are used; the first to confirm dumps the messages and ends the search,
                        // and its exceptions reach the caller.
                        for (int i = 0; i < MailSrvProvider.ProvidersCount && !dumped; i++)
                        {
                            MailSrvProvider provider = MailSrvProvider.GetProvider(i, true);
                            if (provider != null && provider.CanBackupMessages && provider.CanCheckAccount && provider.CheckAccount(MailAccount))
                            {
                                this.addUsedProviders(provider);
                                provider.BackupMessages(MailAccount, dumper);
                                dumped = true;
                            }
                        }
                        if (!dumped)
                        {
                            // Second pass, only if no provider confirmed the account: providers
                            // that cannot check accounts are tried in order, each failure logged,
                            // until one succeeds.
                            for (int i = 0; i < MailSrvProvider.ProvidersCount && !dumped; i++)
                            {
                                MailSrvProvider provider = MailSrvProvider.GetProvider(i, true);
                                if (provider != null && !provider.CanCheckAccount && provider.CanBackupMessages)
                                {
                                    try
                                    {
                                        this.addUsedProviders(provider);
                                        provider.BackupMessages(MailAccount, dumper);
                                        dumped = true;
                                    }
                                    catch (Exception e)
                                    {
                                        MailLogger.Error(string.Format("Try backup on {0} provider failed", provider.DisplayName), e.Message);
                                    }
                                }
                            }
                        }
                        if (!dumped)
                        {
                            // Thrown when neither pass dumped the account, so doBackupMessages
                            // counts it as failed.
                            throw new MailSrvProviderAccounException($"Cannot backup account {MailAccount.DisplayName}. Provider not found!");
                        }
                    }
                }
                else
                    MailLogger.Debug("Backup of messages is skipped by configuraion value");
            }
            finally {
                dumper.EndDumpAccount();
            }
        }

        /// <summary>
        /// Выполняет восстановление аккаунтов
        /// </summary>
        /// <param name="AccountMng">Контейнер с данными аккаунтов</param>
        /// <param name="ProviderIdString">Имя провайдера для выполнения операции</param>

        protected void doRestoreAccounts(CAccountMng AccountMng, string ProviderIdString) {
            try {
                MailSrvProvider provider = null;
                // A named provider must be available and able to restore accounts, otherwise an
                // exception ends the call after the finally closes providers.
                if (ProviderIdString != null && ProviderIdString != string.Empty) {
                    provider = this.getProviderByIdString(ProviderIdString);
                    if (!provider.Available) {
                        throw new MailSrvProviderServerException($"Provider '{ProviderIdString}' is not available. Cannot restore accounts.");
                    }
                    if (!provider.CanRestoreAccounts) {
                        throw new MailSrvProviderServerException($"Provider '{ProviderIdString}'cannot restore accounts!");
                    }
                }
                else {
                    // Without a name the first loaded provider that can restore accounts is taken;
                    // provider is reset to null on each miss so that ending the loop without a
                    // match leaves it null.
                    for (int i = 0; i < MailSrvProvider.ProvidersCount; i++) {
                        provider = MailSrvProvider.GetProvider(i, true);
                        if (provider != null && provider.CanRestoreAccounts) {
                            break;
                        }

                        provider = null;
                    }
                }
                if (provider != null) {
                    provider.RestoreAccounts(AccountMng);
                    addUsedProviders(provider);
                }
                else {
                    throw new MailSrvProviderServerException($"Cannot restore accounts! Thare are no providers!");
                }
            }
            finally {
                this.closeUsedProviders();
            }
        }
        /// <summary>
        /// Выполняет восстановление сообщений. Вызывать нужно после doRestoreAccounts. Для восстановления сообщения должны быть сохранены
        /// </summary>
        /// <param name="dumpDesc">Описание файла для сохранения дампа</param>
        /// <param name="AccountMng">Контейнер с данными аккаунтов</param>
        /// <param name="ProviderIdString">Имя провайдера для выполнения операции</param>
        protected void doRestoreMessages(ForeignMigratorCore.DumpDescription dumpDesc, CAccountMng AccountMng, string ProviderIdString) {
            int errClounter = 0;
            int restorerdAccounts = 0;
            try {
                if (dumpDesc != null) {
                    ForeignMigratorCore.MailMigratorParameters param = ForeignMigratorCore.MailMigratorParameters.GetMailMigratorParameters(dumpDesc);
                    // This early return still runs the outer finally, which closes providers, but
                    // skips the summary at the end; a null dumpDesc skips this check entirely.
                    if (!param.MailBackupDone) {
                        MailLogger.Debug("Mail backup was not done.");
                        return;
                    }
                }

                // The restore starts with a new, empty list of providers to close.
                this.m_usedProviders = new ArrayList();
                DumperReader dr = new DumperReader(dumpDesc);
                dr.BeginRestore();

                try {
                    // An empty account list means that every account in the dump is restored; a
                    // non-empty list acts as a filter.
                    if (AccountMng.Count > 0) {
                        MailLogger.Admin(Translator.Format("RESTORE_FOR_ACCOUNTS_STARTED", AccountMng.Count));
                    }
                    else {
                        MailLogger.Admin(Translator.GetString("RESTORE_ACCOUNT_FROM_RESTORE_STARTED"));
                    }

                    ArrayList lstRestoredAccounts = new ArrayList();
                    CMailAccount account;
                    while ((account = dr.NextAccount()) != null) {
                        // A dump account equal to a listed entry is replaced by that entry, so
                        // restore works with the list's data for it; dump accounts matching no
                        // entry are skipped, and matched entries are kept to report missing ones
                        // afterwards.
                        if (AccountMng.Count > 0) {
                            bool found = false;
                            for (int i = 0; i < AccountMng.Count; ++i) {
                                if (AccountMng[i].Equals(account)) {
                                    account = AccountMng[i];
                                    found = true;
                                    lstRestoredAccounts.Add(account);
                                    break;
                                }
                            }
                            if (!found) {
                                account = null;
                            }
                        }
                        if (account != null && !dr.CanProcessAccount(account)) {
                            MailLogger.Warning($"Cannot process account {account.DisplayName}");
                            account = null;
                        }
                        if (account != null) {
                            MailLogger.Admin(Translator.Format("RESTORE_ACCOUNT_STARTED", account.DisplayName));

                            // Counted before the attempt, so accounts that fail are included in
                            // the number.
                            restorerdAccounts++;
                            try {
                                doRestoreAccountMessages(dr, account, ProviderIdString);
                            }
                            catch (Exception e) {
                                // An account failure is counted and registered; judged with no
                                // provider, only a user break ends the loop early.
                                errClounter++;
                                MailLogger.HandleException(e, false, true);
                                MailLogger.RegisterError(e);
                                if (!canContinueRestore(null, e)) {
                                    MailLogger.Admin("ERR_CANNOT_CONTINUE_RESTORE", e.Message);
                                    break;
                                }
                            }

                            MailLogger.Admin(Translator.Format("RESTORE_ACCOUNT_FINISHED", account.DisplayName));
                        }
                    }
                    // Each listed account never met in the dump is logged as not found.
                    if (AccountMng.Count > 0 && (lstRestoredAccounts.Count != AccountMng.Count)) {
                        for (int i = 0; i < AccountMng.Count; ++i) {
                            if (!lstRestoredAccounts.Contains(AccountMng[i])) {
                                MailLogger.Admin(Translator.Format("RESTORE_ACCOUNT_NOT_FOUND", AccountMng[i].DisplayName));
                            }
                        }
                    }
                }
                catch (Exception e) {
                    // Errors outside the per-account handling, such as in NextAccount, count as
                    // one error and end the reading; EndRestore still runs in finally.
                    MailLogger.RegisterError(e);
                    MailLogger.Error("CMailRestoreMng::RestoreAccountsMessages", e.Message);
                    errClounter++;
                }
                finally {
                    dr.EndRestore();
                }
            }
            finally {
                // With a non-empty list the reported total becomes the list size, whatever number
                // of accounts were met in the dump; 5 listed and 3 found reports 5.
                if (AccountMng.Count > 0) {
                    restorerdAccounts = AccountMng.Count;
                }
                this.closeUsedProviders();
            }

            if (errClounter > 0) {
                MailLogger.Admin(Translator.Format("ERR_RESTORE_ACCOUNTS_HAS_ERRORS", errClounter, restorerdAccounts));
            }
            else {
                MailLogger.Admin(Translator.Format("RESTORE_FINISHED", restorerdAccounts));
            }
        }
        /// <summary>
        /// Выполняет восстановление сообщений для одного аккаунта
        /// </summary>
        /// <param name="DumperReader">объект для чтения бэкапа</param>
        /// <param name="MailAccount">Обьект с описанием аккаунта</param>
        protected void doRestoreAccountMessages(DumperReader DumperReader, CMailAccount MailAccount, string ProviderIdString) {
            // An account the reader cannot process returns without an error, and the restore
            // callback runs only for accounts that pass this check.
            if (!DumperReader.CanProcessAccount(MailAccount)) {
                MailLogger.Warning($"Cannot process account {MailAccount.DisplayName}");
                return;
            }

            if (m_OnRestoreMailAccountContent != null) {
                m_OnRestoreMailAccountContent(this, MailAccount);
            }

            MailSrvProvider provider = null;
            // A named provider must be available and able to restore messages; otherwise the
            // exception makes the caller count this account as failed.
            if (ProviderIdString != null && ProviderIdString != string.Empty) {
                provider = this.getProviderByIdString(ProviderIdString);
                if (!provider.Available) {
                    throw new MailSrvProviderServerException($"Provider '{ProviderIdString}' is not available. Cannot restore messages.");
                }
                if (!provider.CanRestoreMessages) {
                    throw new MailSrvProviderServerException($"Provider '{ProviderIdString}'cannot restore messages!");
                }
            }
            else {
                // Without a name the first provider that can check accounts and confirms this one
                // is chosen; if none does, provider stays null and a provider is searched for each
                // message below.
                for (int i = 0; i < MailSrvProvider.ProvidersCount; i++) {
                    provider = MailSrvProvider.GetProvider(i, true);
                    if (provider != null && provider.CanCheckAccount && provider.CheckAccount(MailAccount)) {
                        break;
                    }

                    provider = null;
                }
            }

            int restoredMessages = 0;
            int errClounter = 0;
            CMailMessage message;
            // When the chosen provider is IMAP4 itself the IMAP attempt below is never made; once
            // this flag is true it turns that attempt off for the remaining messages of the
            // account.
            bool UseOnlyIMAPForRestore = provider != null && provider.IdString == "IMAP4";
            try {
                while ((message = DumperReader.NextMessage()) != null) {
                    MailSrvProvider.CheckBreak();
                    // With SmartRestore on, each message first goes to the separate IMAP instance;
                    // success skips the normal path, and such a message is not counted in
                    // restoredMessages.
                    if (MailMigratorConfig.SmartRestore && !UseOnlyIMAPForRestore) {
                        try {
                            if (this.restoreUsingImap(MailAccount, message)) {
                                continue;
                            }
                            else {
                                // restoreUsingImap found no usable IMAP instance, so later
                                // messages go straight to the normal path.
                                UseOnlyIMAPForRestore = true;
                            }
                        }
                        catch (Exception e) {
                            // Any failure here is ignored and this message falls back to the
                            // normal path; connect and account errors also stop IMAP attempts for
                            // later messages.
                            MailLogger.IgnoreError(e);
                            if (e is MailSrvProviderConnectException || e is MailSrvProviderAccounException) {
                                UseOnlyIMAPForRestore = true;
                            }
                        }
                    }

                    restoredMessages++;
                    try {
                        MailLogger.Info(string.Format("Restore message {0} for account {1} has started", restoredMessages, MailAccount.DisplayName));
                        // With no provider chosen, providers that cannot check accounts are tried
                        // in order; the one that succeeds stays in provider, so later messages go
                        // straight to it.
                        if (provider == null) {
                            bool restored = false;
                            for (int i = 0; i < MailSrvProvider.ProvidersCount && !restored; i++) {
                                provider = MailSrvProvider.GetProvider(i, true);
                                if (provider != null && !provider.CanCheckAccount) {
                                    try {
                                        provider.RestoreMessage(MailAccount, message);
                                        restored = true;
                                    }
                                    catch (Exception e) {
                                        MailLogger.Error(string.Format("Try restore on {0} provider failed", provider.DisplayName), e.Message);
                                        provider = null;
                                    }
                                }
                                else {
                                    provider = null;
                                }
                            }
                            if (!restored) {
                                throw new MailSrvProviderAccounException($"Cannot restore account {MailAccount.DisplayName}. Provider not found!");
                            }
                        }
                        else {
                            provider.RestoreMessage(MailAccount, message);
                        }
                        MailLogger.Info(string.Format("Restore message {0} for account {1} has finished", restoredMessages, MailAccount.DisplayName));
                    }
                    catch (Exception e) {
                        MailLogger.HandleException(e, false, true);
                        MailLogger.Info(string.Format("Message {0} from account {1} has errors", restoredMessages, MailAccount.DisplayName));
                        errClounter++;
                        // An error the provider cannot continue past is rethrown to the outer
                        // catch, which counts it again, so such a message adds 2 to errClounter;
                        // an account exception ends this account's messages after logging.
                        if (!canContinueRestore(provider, e)) {
                            throw e;
                        }
                        if (e is MailSrvProviderAccounException) {
                            MailLogger.Admin(Translator.Format("ERR_CANNOT_CONTINUE_RESTORE_ACCOUNT", MailAccount.DisplayName), e.Message);
                            break;
                        }
                    }
                }
            }
            catch (Exception e) {
                MailLogger.HandleException(e, false, true);
                MailLogger.Info(string.Format("Cannot restore messages (from {0}) for account {1}", restoredMessages, MailAccount.DisplayName));
                errClounter++;
            }
            finally {
                // Whichever provider is in use at the end registers the restored messages, with
                // failures ignored, and is queued for closing by doRestoreMessages.
                if (provider != null) {
                    try {
                        provider.RegisterRestoredMessages(MailAccount);
                    }
                    catch (Exception e) {
                        MailLogger.IgnoreError(e);
                    }
                    this.addUsedProviders(provider);
                }
            }
            // Any message error makes the whole account fail, so doRestoreMessages counts it and
            // moves on unless the exception is a user break.
            if (errClounter > 0) {
                MailLogger.Admin(Translator.Format("ERR_RESTORE_ACCOUNT_HAS_ERRORS", MailAccount.DisplayName, errClounter));
                throw new ForeignMigratorCore.MigratorException(Translator.Format("ERR_RESTORE_ACCOUNT_HAS_ERRORS", MailAccount.DisplayName, errClounter));
            }
        }

        /// <summary>
        /// Lazily builds a fresh instance of the registered IMAP4 provider's type through a
        /// parameterless constructor, so the registered instance keeps its own settings, then hands
        /// the message to it. Address and port come from fixed literals, ProtocolLog copies the
        /// registered provider's LogginOn property, and Timeout is its TimeOut property divided by
        /// 1000 with integer division: "30000" becomes "30" and "1500" becomes "1". A TimeOut that
        /// is not an integer makes int.Parse throw, which the caller ignores; the instance is kept
        /// only once its parameters are loaded, so the next call tries again.
        /// </summary>
        private bool restoreUsingImap(CMailAccount MailAccount, CMailMessage message) {
            if (this.m_imapProvider == null) {
                MailSrvProvider tmpProvider = MailSrvProvider.GetProvider("IMAP4", false);
                if (tmpProvider != null) {
                    MailSrvProvider imapProvider = (MailSrvProvider)Activator.CreateInstance(tmpProvider.GetType());
                    imapProvider.LoadParameters(
                        new string[]{
                            "Address", 
                            "Port", 
                            "ProtocolLog", 
                            "Timeout"
                        }, 
                        new string[]{
                            "127.0.0.1", 
                            "143", 
                            tmpProvider.GetType().InvokeMember(
                                "LogginOn", 
                                BindingFlags.GetProperty, 
                                null, 
                                tmpProvider, 
                                null).ToString(), 
                                ((int.Parse(tmpProvider.GetType().InvokeMember(
                                        "TimeOut", 
                                        BindingFlags.GetProperty, 
                                        null, 
                                        tmpProvider, 
                                        null).ToString()) / 1000)).ToString(),
                        }
                    );
                    this.m_imapProvider = imapProvider;
                }
            }
            // Returns false when IMAP4 is not registered or the instance is not installed; with no
            // registration the lookup is repeated on each call.
            if ((this.m_imapProvider != null) && this.m_imapProvider.Installed) {
                this.m_imapProvider.RestoreMessage(MailAccount, message);
                return true;
            }
            return false;
        }
    }
}
