/*
 * Reads the panel's clients, domains and IP addresses from its database once, in the constructor,
 * and keeps them in dictionaries keyed by name or ID. The first loader also builds the accounts
 * XML returned by GetQuickInfoXml. GetIPAddressesXml either lists every shared and exclusive
 * address or, for an accountslist XML of selected accounts, collects the addresses of the chosen
 * domains and client pools, looking up a DNS A record for domains that have no recorded IP. All
 * database work goes through DatabaseProxy and RecordsetProxy, which call the accessor type chosen
 * by the subclass through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace DraveVio
{
    /// <summary>
    /// abstract AgentQuickInfo class implements IAgentQuickInfo and performs
    /// common GetQuickInfo and GetIPAddresses capabilities
    /// </summary>
    public abstract class AgentQuickInfo : IAgentQuickInfo
    {
        /// <summary>
        /// Store collected QuickInfo
        /// </summary>
        private string m_quickInfo;

        /// <summary>
        /// Store Client Pool IP associations
        /// </summary>
        /// <remarks>
        /// Client ID -> Client Pool IP Set
        /// Client Pool IP Set = list of IP IDs
        /// </remarks>
        private Dictionary<string, List<string>> m_clientPoolIPIds;

        /// <summary>
        /// Store Domain IP associations
        /// </summary>
        /// <remarks>
        /// Domain ID -> Domain IP Set
        /// Domain IP Set = list of IP IDs
        /// </remarks> 
        private Dictionary<string, List<string>> m_domainIPIds;

        /// <summary>
        /// Map of Shared IP ID -> IP Address
        /// </summary>
        private Dictionary<string, string> m_sharedIPIds;
 
        /// <summary>
        /// Map of Exclusive IP ID -> IP Address
        /// </summary>
        private Dictionary<string, string> m_exclusiveIPIds;

        /// <summary>
        /// Store map of client name to client id
        /// </summary>
        private Dictionary<string, string> m_clientIds;

        /// <summary>
        /// Store map of domain name to domain id
        /// </summary>
        protected Dictionary<string, string> m_domainIds;

        /// <summary>
        /// Store map of domain name to client id
        /// </summary>
        private Dictionary<string, string> m_domainsClientIds;

        /// <summary>
        /// Must return the source control specific type which implements IDisposable and provides query(string)
        /// returning RecordsetProxy compatible type and Item(string) indexer.
        /// 
        /// </summary>
        /// <example>
        /// public override Type getDatabaseAccessorType()
        /// {
        ///     return typeof(PsaDataBase);
        /// }
        /// </example>
        /// <see cref="PsaDataBase"/>
        protected abstract Type getDatabaseAccessorType();
        
        /// <summary>
        /// AgentQuickInfo constructor
        /// </summary>
        public AgentQuickInfo()
        {
            Logger.Debug("AgentQuickInfo::AgentQuickInfo");

            // These loaders run inside the base constructor, so getDatabaseAccessorType is called
            // before any derived constructor body runs and its override cannot rely on state set
            // there. Each loader opens and disposes its own accessor instance.
            initClientAndDomainIds();
            initIPIds();
            initDomainIPIds();
            initClientPoolIPIds();
        }

        /// <summary>
        /// Fill Client Pool IP associations from DB
        /// </summary>
        private void initClientPoolIPIds()
        {
			// Builds client ID to list of pool IP IDs; every client row read gets an entry, even
			// if the list is empty.
			m_clientPoolIPIds = new Dictionary<string, List<string>>();
            using (DatabaseProxy db = createDatabaseProxy())
            {
                // The outer recordset stays open while the inner query runs on the same accessor,
                // so the accessor must support a second query before the first is fully read.
                using (RecordsetProxy rInner = db.query("SELECT id, pool_id FROM clients"))
                {
                    while (rInner.next())
                    {
                        string clientId = rInner[0];
                        string clientPoolId = rInner[1];
                        List<string> IPs = new List<string>();

                        // The pool ID from the clients row is concatenated into the SQL; each
                        // Repository row with that rep_id gives one component_id, which is treated
                        // as an IP ID.
                        using (RecordsetProxy r = db.query("SELECT r.component_id FROM Repository r WHERE r.rep_id=" + clientPoolId))
                        {
                            while (r.next())
                            {
                                string clientPoolIPId = r[0];
                                IPs.Add(clientPoolIPId);
                            } //while
                        }
                        // Dictionary.Add throws ArgumentException if the same client ID comes back
                        // twice.
                        m_clientPoolIPIds.Add(clientId, IPs);
                    } //while
                }
            }
        }

        /// <summary>
        /// Fill Domain IP associations from DB
        /// </summary>
        private void initDomainIPIds()
        {
			// Builds domain ID to list of IP IDs; domains with no rows get no entry, which
			// buildIPMapXml uses to send them to the DNS lookup.
			m_domainIPIds = new Dictionary<string, List<string>>();
            
            using (DatabaseProxy db = createDatabaseProxy())
            {
                // The panel version picks the schema: below 10.2 the hosting and forwarding tables
                // hold the IP ID, from 10.2 on it comes through the IP collection of the domain's
                // service.
                if (PsaUtils.getPSAVersion() < new Version("10.2"))
                {
                    // Both queries append into the same map, so a domain present in both tables
                    // gets IP IDs from each.
                    fillDomainipAddressFromSqlSelect(db, "SELECT dom_id, ip_address_id FROM hosting");
                    fillDomainipAddressFromSqlSelect(db, "SELECT dom_id, ip_address_id FROM forwarding");
                }
                else
                {
                    // Only services of type 'web' are joined, so IPs used by other service types
                    // are not collected here.
                    fillDomainipAddressFromSqlSelect(
                        db, "SELECT `DomainServices`.`dom_id`, `IpAddressesCollections`.`ipAddressId` FROM `DomainServices`," +
                            " `IpAddressesCollections` WHERE `DomainServices`.`ipCollectionId` = `IpAddressesCollections`.`ipCollectionId` "+
                            "AND `DomainServices`.`type` = 'web'");
                }
            }
        }

        /// <summary>
        /// Fill domainIP associations from SQL SELECT. It supose sql select produce 2 column recordset,
        /// where 1st column - domain Id and the 2nd column - IP Address Id
        /// </summary>
        /// <param name="db"></param>
        /// <param name="query"></param>
        private void fillDomainipAddressFromSqlSelect(DatabaseProxy db, string query)
        {
            // Column 0 must be the domain ID and column 1 the IP ID; duplicate pairs are kept as
            // repeated list entries.
            using (RecordsetProxy rInner = db.query(query))
            {
                while (rInner.next())
                {
                    string domainId = rInner[0];

                    // Creates the list on the first row for a domain so later rows for it append
                    // to the same list.
                    if (!m_domainIPIds.ContainsKey(domainId))
                    {
                        m_domainIPIds[domainId] = new List<string>();
                    }

                    m_domainIPIds[domainId].Add(rInner[1]);
                }
            }
        }

        /// <summary>
        /// Fill IPIDs from DB
        /// </summary>
        private void initIPIds()
        {
            // Splits the ip_addresses table into two ID to address maps by type.
            m_sharedIPIds = new Dictionary<string, string>();
            m_exclusiveIPIds = new Dictionary<string, string>();
            
            using (DatabaseProxy db = createDatabaseProxy())
            {
				using (RecordsetProxy rInner = db.query("SELECT id, ip_address, type FROM ip_addresses"))
                {
                    while (rInner.next())
                    {
                        string ipId = rInner[0];
                        string ipAddress = rInner[1];
                        string ipType = rInner[2];

                        // The match is exact and case-sensitive; any other type, including null,
                        // is logged and dropped, so IP IDs of that type are later found in neither
                        // map.
                        switch (ipType)
                        {
                            case "shared":
                                // Add throws on a duplicate IP ID.
                                m_sharedIPIds.Add(ipId, ipAddress);
                                break;
                            case "exclusive":
                                m_exclusiveIPIds.Add(ipId, ipAddress);
                                break;
                            default:
                                Logger.Error(string.Format("AgentQuickInfo::initIPIds. ip_id ({0}) has ip_type ({1})", ipId, ipType));
                                break;
                        }
                    } //while
                }
            }
        }

        /// <summary>
        /// Fill clientand domain ids from DB
        /// </summary>
        private void initClientAndDomainIds()
        {
			// Fills the client login to ID, domain name to ID and domain name to client ID maps,
			// and builds the accounts XML in one pass.
			m_clientIds		 = new Dictionary<string, string>();
			m_domainIds		 = new Dictionary<string, string>();
            m_domainsClientIds = new Dictionary<string, string>();
            // The XML becomes accountslist with one account element per client, each holding its
            // domain elements.
            XmlDomAssistant quickInfo = new XmlDomAssistant(@"accountslist");

            XmlNode root = quickInfo.GetRoot();
            try
            {
                using (DatabaseProxy db = createDatabaseProxy())
                {
	                using (RecordsetProxy rInner = db.query("SELECT id, pname, login FROM clients"))
                    {
                            
                        while (rInner.next())
                        {
                            string clientId  = rInner[0];
                            string clientName = rInner[1];
                            string clientLogin = rInner[2];

                            // Clients are keyed by login, which becomes the account's name
                            // attribute; pname only goes into the contact attribute.
                            m_clientIds.Add(clientLogin, clientId);

                            XmlNode accountNode = quickInfo.CreateNodeWithAttribute("account", root, "name", clientLogin);
                            quickInfo.AddAttribute(accountNode, "contact", clientName);
                            
                            // One domains query per client, filtered by the client ID concatenated
                            // into the SQL.
                            using (RecordsetProxy r2Inner = db.query("SELECT id, displayName FROM domains WHERE cl_id=" + clientId))
                            {
                            while (r2Inner.next())
                            {
                                string domainId   = r2Inner[0];
                                string domainName = r2Inner[1];

                                // Domains are keyed by displayName; a name that repeats throws
                                // here, the catch below stops loading, and all rows after it are
                                // missing from the maps and the XML.
                                m_domainIds.Add(domainName, domainId);
                                m_domainsClientIds.Add(domainName, clientId);

                                quickInfo.CreateNodeWithAttribute("domain", accountNode, "name", domainName);
                            }
                    }
                        }
                }
                }
            }
            catch (Exception e)
            {
                // On any failure the maps and XML keep whatever was read before it; the
                // constructor does not rethrow.
                Logger.Error(string.Format("AgentQuickInfo::initClientAndDomainIds Exception processed ({0})", e.ToString()));
            }

            //Outer look wrapper to proper insert in final xml
            m_quickInfo = quickInfo.GetOuterXml2(root);
        }

        /// <summary>
        /// build full(all clients and domains) IP Mapping XML
        /// </summary>
        /// <returns>returns an xml as string</returns>
        private string buildIPMapXml()
        {
            // Produces map, containing shared and exclusive, each with one ip element per address
            // holding a source and an empty destination.
            XmlDomAssistant ipmap = new XmlDomAssistant(@"map");
            XmlNode root = ipmap.GetRoot();

            try
            {
                //Shared IPs
                XmlNode shared = ipmap.CreateNode("shared", root);

                // Addresses appear in the dictionary's enumeration order, and every known address
                // of that type is listed.
                foreach (KeyValuePair<string, string> ipPair in m_sharedIPIds)
                {
                    XmlNode ip = ipmap.CreateNode("ip", shared);

                    ipmap.CreateNodeWithInnerText("source", ip, ipPair.Value); // Create source
                    // This code never fills the destination element.
                    ipmap.CreateNode("destination", ip); // Create empty destination
                }
                // Exclusive IPs
                XmlNode exclusive = ipmap.CreateNode("exclusive", root);

                foreach (KeyValuePair<string, string> ipPair in m_exclusiveIPIds)
                {
                    XmlNode ip = ipmap.CreateNode("ip", exclusive);

                    ipmap.CreateNodeWithInnerText("source", ip, ipPair.Value); // Create source
                    ipmap.CreateNode("destination", ip); // Create empty destination
                }
            }
            catch (Exception e)
            {
                // After a failure the partly built map is still returned.
                Logger.Error(string.Format("AgentQuickInfo::buildIPMapXml() processed Exception ({0})", e.ToString()));
            }

            return ipmap.GetOuterXml();
        }

        /// <summary>
        /// build IP Mapping XML
        /// </summary>
        /// <param name="clients">List of client names to collect Client Pool IPs</param>
        /// <param name="domains">List of domains names to collect Domain IP</param>
        /// <returns>Returns an xml as string</returns>
        private string buildIPMapXml(ArrayList clients, ArrayList domains)
        {
            // These lists hold address strings, not IDs, so the same address reached through
            // several IDs or accounts is written once.
            List<string> mySharedIPIds    = new List<string>();
            List<string> myExclusiveIPIds = new List<string>();
            List<string> otherDomains     = new List<string>();

            // With nothing selected the result is a map with empty shared and exclusive sections.
            if ((clients.Count == 0) && (domains.Count == 0))
            {
                Logger.Warning(string.Format("AgentQuickInfo::buildIPMapXml called but neither client nor domain specified"));
                //move on with drop ipap.xml to fail back on default behavior for ATPs
            }
            else
            {
                if (domains.Count > 0)
                {
                    foreach (string domain in domains)
                    {
                        // A domain name that was not loaded throws KeyNotFoundException, which is
                        // not caught in this method.
                        string domainId = m_domainIds[domain];

                        // Collect IPs associated with the specified domains
                        if (m_domainIPIds.ContainsKey(domainId))
                        {
                            // Each IP ID is looked up as shared first, then exclusive; an ID in
                            // neither map is skipped without a log entry.
                            foreach (string domainIP in m_domainIPIds[domainId])
                            {
                                if (m_sharedIPIds.ContainsKey(domainIP))
                                {
                                    if (!mySharedIPIds.Contains(m_sharedIPIds[domainIP]))
                                    {
                                        mySharedIPIds.Add(m_sharedIPIds[domainIP]);
                                    }
                                }
                                else if (m_exclusiveIPIds.ContainsKey(domainIP))
                                {
                                    if (!myExclusiveIPIds.Contains(m_exclusiveIPIds[domainIP]))
                                    {
                                        myExclusiveIPIds.Add(m_exclusiveIPIds[domainIP]);
                                    }
                                }
                            }// foreach
                        } // if( m_domainIPIds.ContainsKey(domainId) )
                        else
                        {
                            // Domains with no recorded IP are kept for the DNS lookup below.
                            otherDomains.Add(domain);
                        }
                    }// foreach
                }//if (domains.Count > 0)

                if (clients.Count > 0)
                {
                    foreach (string client in clients)
                    {
                        // A client login that was not loaded throws KeyNotFoundException here.
                        string clientId = m_clientIds[client];

                        // Collect IPs associated with the clients' pools
                        if (m_clientPoolIPIds.ContainsKey(clientId))
                        {
                            // The client's whole pool is added, whether or not its domains use
                            // those addresses.
                            foreach (string clientPoolIP in m_clientPoolIPIds[clientId])
                            {
                                if (m_sharedIPIds.ContainsKey(clientPoolIP))
                                {
                                    if (!mySharedIPIds.Contains(m_sharedIPIds[clientPoolIP]))
                                    {
                                        mySharedIPIds.Add(m_sharedIPIds[clientPoolIP]);
                                    }
                                }
                                else if (m_exclusiveIPIds.ContainsKey(clientPoolIP))
                                {
                                    if (!myExclusiveIPIds.Contains(m_exclusiveIPIds[clientPoolIP]))
                                    {
                                        myExclusiveIPIds.Add(m_exclusiveIPIds[clientPoolIP]);
                                    }
                                }
                                else
                                {
                                    // Pool IPs of a type other than shared or exclusive end up
                                    // here.
                                    Logger.Error(string.Format("AgentQuickInfo::buildIPMapXml Selected IP ({0}) not found in Shared or Exclusive IP lists", clientPoolIP));
                                }
                            }
                        }
                    }
                } //if (clients.Count > 0)

                // DNS fallback for domains without a recorded IP; the accessor is opened even when
                // the list is empty.
                using (DatabaseProxy db = createDatabaseProxy())
                {
                    foreach (string dom in otherDomains)
                    {
                        // The query matches the domain's own A record in its zone, built by
                        // getSqlQueryToGetDomainIpFromDns.
                        using(RecordsetProxy rset = db.query(getSqlQueryToGetDomainIpFromDns(dom)))
                    {
                        // A domain with no matching A record contributes no address.
                        if (!rset.next())
                            continue;

                        // Only the first returned row is used, even if the domain has several A
                        // records.
                        string domainIP = rset[0];

                        if (!myExclusiveIPIds.Contains(domainIP) && !mySharedIPIds.Contains(domainIP))
                        {
                            // The owner ID comes from the domain name map filled with the domain
                            // IDs, so any domain in otherDomains has an entry.
                            string domClientId = m_domainsClientIds[dom];

                                //User has selected a client which doesn't have ip pool, but ip is not being found in dns_recs
                                if (!clients.Contains(getKeyByValue(m_clientIds, domClientId)) 
                                    || !m_clientPoolIPIds.ContainsKey(domClientId)
                                    || m_clientPoolIPIds[domClientId].Count == 0)
                            {
                                mySharedIPIds.Add(domainIP);
                            }
                        }                            
                    }
                }
            }
            }
            
            //Clients IP
            XmlDomAssistant ipmap = new XmlDomAssistant(@"map");
            // Same XML shape as the full map, but only with the collected addresses.
            XmlNode root = ipmap.GetRoot();

            try
            {
                //Shared IPs
                XmlNode shared = ipmap.CreateNode("shared", root);

                // Addresses appear in the order they were collected: domain IPs, then client pool
                // IPs, then DNS results.
                foreach (string ipPair in mySharedIPIds)
                {
                    XmlNode ip = ipmap.CreateNode("ip", shared);

                    ipmap.CreateNodeWithInnerText("source", ip, ipPair); // Create source
                    ipmap.CreateNode("destination", ip); // Create empty destination
                }
                // Exclusive IPs
                XmlNode exclusive = ipmap.CreateNode("exclusive", root);

                foreach (string ipPair in myExclusiveIPIds)
                {
                    XmlNode ip = ipmap.CreateNode("ip", exclusive);

                    ipmap.CreateNodeWithInnerText("source", ip, ipPair); // Create source
                    ipmap.CreateNode("destination", ip); // Create empty destination
                }
            }
            catch (Exception e)
            {
                // A failure here returns whatever part of the map was built.
                Logger.Error(string.Format("AgentQuickInfo::buildIPMapXml Exception processed ({0})", e.ToString()));
            }
                          
            return ipmap.GetOuterXml();
        }

        /// <summary>
        /// Creates the DatabaseProxy from a database accessor instance obtained via reflection.
        /// </summary>
        /// <returns>Returns the reflection based proxy</returns>
        protected DatabaseProxy createDatabaseProxy()
        {
            // Each call creates a new accessor instance through its parameterless constructor; the
            // caller owns the proxy and must dispose it.
            return new DatabaseProxy(getDatabaseAccessorType());
        }

        /// <summary>
        /// Returns the sql query based on Dns zone values and domain Id
        /// </summary>
        /// <param name="domainName">Domain name</param>
        /// <returns>Returns sql query string</returns>
        protected virtual string getSqlQueryToGetDomainIpFromDns(string domainName)
        {
            // The domain ID is inserted unquoted and the host must equal the domain name with a
            // trailing dot, e.g. example.com matches displayHost 'example.com.'. Backslashes and
            // single quotes in the name are doubled before it goes inside the quotes. A name not
            // in the domain map throws KeyNotFoundException.
            return string.Format("SELECT `dns_recs`.`val` FROM `dns_recs`, `domains` WHERE `domains`.`dns_zone_id`" +
                                 " = `dns_recs`.`dns_zone_id` AND `domains`.`id` = {0} AND `dns_recs`.`type` = 'A' AND" +
                                 " `dns_recs`.`displayHost` = '{1}'", m_domainIds[domainName],
                                 (domainName + ".").Replace("\\", "\\\\").Replace("'", "''"));
        }

        /// <summary>
        /// Returns key of Dictionary by needed value with No-Case
        /// </summary>
        /// <param name="dictionary">Dictionary object</param>
        /// <param name="neededValue">needed value</param>
        /// <returns>Returns key of Dictionary by value</returns>
        static string getKeyByValue(Dictionary<string, string> dictionary, string neededValue)
        {
            // Linear scan, so the cost grows with the number of clients.
            if (dictionary == null)
                throw new ArgumentNullException("dictionary");

            foreach (KeyValuePair<string, string> pair in dictionary)
            {
                // String == compares ordinally, so letter case must match exactly; the first match
                // in enumeration order wins.
                if (neededValue == pair.Value)
                {
                    return pair.Key;
                }
            }

            // Null means no key holds the value.
            return null;
        }
        /// <summary>
        /// Convers a clients name to its ID
        /// </summary>
        /// <param name="client"> Client Name </param>
        /// <returns>Returns client id</returns>
        public string ClientToId(string client)
        {
            if (client == null)
                throw new ArgumentNullException("client");
            
            // An unknown name throws KeyNotFoundException.
            return m_clientIds[client];
        }

        /// <summary>
        /// Converts a domain name to its ID
        /// </summary>
        /// <param name="domain"> Domain Name</param>
        /// <returns>Returns domain id by name</returns>
        public string DomainToId(string domain)
        {
            if (domain == null)
                throw new ArgumentNullException("domain");
            
            // An unknown name throws KeyNotFoundException.
            return m_domainIds[domain];
        }

        /// <summary>
        /// Retrieves the client name to which the domain belongs
        /// </summary>
        /// <param name="domain"> Domain name</param>
        /// <returns>Returns clien's name of domain</returns>
        public string GetClientOfDomain(string domain)
        {
            if (domain == null)
                throw new ArgumentNullException("domain");

                        // Get the client id
            string clientId = m_domainsClientIds[domain];

            // Returns the client's login, the key of the client map, not its contact name; an
            // unknown domain throws KeyNotFoundException above.
            return getKeyByValue(m_clientIds, clientId);
        }

        /// <summary>
        /// Returns the accounts & clients collected in quick info
        /// N.B. You may change this function to return a subset of
        /// accounts if you don't want to backup everything
        /// </summary>
        /// <param name="selectedClients"></param>
        /// <param name="selectedDomains"></param>
        public void getAllClientsAndDomains(out ArrayList selectedClients, out ArrayList selectedDomains)
        {
            Logger.Debug("AgentQuickInfo::getAllClientsAndDomains");

            // Copies the keys, so the lists hold client logins and domain display names and
            // changing them does not touch the maps.
            selectedClients = new ArrayList(m_clientIds.Keys);
            selectedDomains = new ArrayList(m_domainIds.Keys);
        }

        /// <summary>
        /// Parses the XML would passed into dump generation process and retrieves
        /// the list of client and domain names
        /// </summary>
        /// <param name="selectedAccounts"></param>
        /// <param name="selectedClients"></param>
        /// <param name="selectedDomains"></param>
        public void parseClientsAndDomains(string selectedAccounts, out ArrayList selectedClients, out ArrayList selectedDomains, out BackupSettings backupSettings)
        {
            Logger.Debug("AgentQuickInfo::parseClientsAndDomains");

            // The lists and settings are created first so the out values are set even when parsing
            // fails.
            ArrayList clients = new ArrayList();
            ArrayList domains = new ArrayList();
            backupSettings = new BackupSettings();

            try
            {
                // Reads forward through the XML; only element nodes are looked at.
                using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(selectedAccounts)))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                            continue;

                        // Element names are lowercased before matching, so Account and ACCOUNT
                        // count the same; an element without a name attribute adds null to its
                        // list.
                        switch (reader.Name.ToLower())
                        {
                            case "account":
                                clients.Add(reader.GetAttribute("name"));
                                break;
                            case "domain":
                                domains.Add(reader.GetAttribute("name"));
                                break;
                            // Only the exact filter value only-phosting turns OnlyHosting on; any
                            // other value or no filter leaves it false.
                            case "accountslist":
                                string selectType = reader.GetAttribute("filter");
                                if ( selectType == "only-phosting" )
                                {
                                    backupSettings.OnlyHosting = true;
                                }
                                break;
                            default:
                                // Inside the switch, continue moves to the next node, the same as
                                // break here.
                                continue;
                            }

                    }// while
                }// using
            }// try
            catch (Exception e)
            {
                // Malformed XML is logged, not thrown; the lists keep the names read before the
                // error.
                Logger.Error(string.Format("AgentQuickInfo::parseClientsAndDomains processed Exception ({0})", e.ToString()));
            }
            finally
            {
                // Assigned in finally so the out parameters hold the collected names on both the
                // normal and the error path.
                selectedClients = clients;
                selectedDomains = domains;
            }
        }

        /// <summary>
        /// Returns the client/account xml constructed by IAgentQuickInfo::GetQuickInfo().
        /// </summary>
        /// <returns></returns>
        public string GetQuickInfoXml()
        {
            Logger.Debug("AgentQuickInfo::GetQuickInfoXml");

            // Built once in the constructor; the same string is returned on every call.
            return m_quickInfo;
        }

        /// <summary>
        /// Returns the IP address map xml
        /// </summary>
        /// <param name="selectedAccounts">List of accounts (ClientXml, DomainXml) to collect IPs</param>
        /// <returns>Returns the IP address map xml</returns>
        public string GetIPAddressesXml(string selectedAccounts)
        {
            Logger.Debug("AgentQuickInfo::GetIPAddressesXml");

            //If no accounts are given build full map 
            if (selectedAccounts == null)
            {
                Logger.Info("AgentQuickInfo::GetIPAddressesXml IPAddresses for All accounts"); 
                // A null selection returns every known address; an empty string is not treated
                // this way and goes to the parser.
                return buildIPMapXml();
            } 
            
            Logger.Info(string.Format("AgentQuickInfo::GetIPAddressesXml IPAddresses for Selected accounts: {0}", selectedAccounts)); 

            // else build the IP Map using the list of accounts
            ArrayList clients;
            ArrayList domains;
            BackupSettings backupSettings;
            // The backup settings are parsed but not used for the IP map.
            parseClientsAndDomains(selectedAccounts, out clients, out domains, out backupSettings);
            
            return buildIPMapXml(clients, domains);
        }

        #region DBHelperProxies
        /// <summary>
        /// DatabaseProxy class provides a reflection based proxy class to the various database accessor classes.
        /// </summary>
        /// <see cref="PsaDataBase"/>
        protected class DatabaseProxy : IDisposable
        {
            /// <summary>
            /// Holds the accessor instance; set to null by Dispose.
            /// </summary>
            private IDisposable m_instance;
            /// <summary>
            /// Constructor for DatabaseProxy
            /// </summary>
            /// <param name="typeToProxy">Type to wrap in proxy</param>
            /// <example>DatabaseProxy dbProxy = new DatabaseProxy(typeof(Agent.PsaDataBase));</example>
            /// <remarks>The typeToProxy must implement IDispoable and provide the same method signatures/public api as PsaDataBase. 
            /// PsaDataBase is not exposed in the ForeignMigratorCoreCommon and is not part of the migrator common code</remarks>
            public DatabaseProxy(Type typeToProxy)
            {
                // The accessor type must implement IDisposable and have a public parameterless
                // constructor.
                if (typeToProxy == null)
                    throw new ArgumentNullException("typeToProxy");

                if (typeToProxy.GetInterface("IDisposable") == null)
                    throw new ArgumentException(string.Format("{0} does not implment IDisposable", typeToProxy));
                // GetConstructor with an empty type array finds only the public parameterless
                // constructor.
                m_instance = typeToProxy.GetConstructor(new Type[] { }).Invoke(new object[] { }) as IDisposable;
            }

            /// <summary>
            /// Reflection proxy wrapper class
            /// </summary>
            /// <param name="sqlQuery">Sql query to run</param>
            /// <returns>Returns the accessor classes RecordSet object wrapped in a RecordSetProxy object</returns>
            public RecordsetProxy query(string sqlQuery)
            {
                 // The accessor must have a public query method taking one string; it is looked up
                 // on every call.
                 MethodInfo queryMethodInfo = m_instance.GetType().GetMethod("query", new Type[] { typeof(string) });
                 // If the query result is not IDisposable, the cast yields null and the
                 // RecordsetProxy constructor throws ArgumentNullException.
                 return new RecordsetProxy(queryMethodInfo.Invoke(m_instance, new object[] { sqlQuery }) as IDisposable);
            }

            /// <summary>
            /// Reflects the calls to Dispose to the accessor class.
            /// </summary>
            public void Dispose()
            {
                // Clearing the field makes a second Dispose call do nothing.
                if (m_instance != null)
                {
                    m_instance.Dispose();
                    m_instance = null;
                }
            }

        }

        /// <summary>
        /// RecordsetProxy class provides a reflection based proxy class to the various querry return classes.
        /// </summary>
        protected class RecordsetProxy : IDisposable
        {
            /// <summary>
            /// Holds the wrapped recordset; set to null by Dispose.
            /// </summary>
            private IDisposable m_instnaceToProxy;
            private readonly MethodInfo m_nextMethodInfo;
            private readonly PropertyInfo m_itemPropertyInfo;

            public RecordsetProxy(IDisposable instnaceToProxy)
            {
                if (instnaceToProxy == null) throw new ArgumentNullException("instnaceToProxy");
                
                m_instnaceToProxy = instnaceToProxy;
                 // The method and indexer are looked up once here and reused for every row.
                 m_nextMethodInfo = m_instnaceToProxy.GetType().GetMethod("next", new Type[] { });
                 // A C# indexer is exposed through reflection as the property Item, so the
                 // recordset needs an indexer taking an int.
                 m_itemPropertyInfo = m_instnaceToProxy.GetType().GetProperty("Item", new Type[] { typeof(int) });
            }

             /// <summary>
             /// Reflection proxy wrapper class for Recordset.next
             /// </summary>
             /// <returns>Returns the result of Recordset.next</returns>
             public bool next()
             {
                 // Advances to the next row and returns false once no rows remain; columns are
                 // read only after it returns true.
                 return (bool)m_nextMethodInfo.Invoke(m_instnaceToProxy, new object[] { });
             }

             /// <summary>
             /// Reflection proxy wrapper class for Recordset::Item(int)
             /// </summary>
             /// <param name="index">the index number of the column to access on the recordset for the row
             /// that will be returned by the last call to RecordSet::next()</param>
             /// <returns>Returns the string value of the specified column</returns>
             public string this[int index]
             {
                 // The cast with as turns any column value that is not a string into null.
                 get { return m_itemPropertyInfo.GetValue(m_instnaceToProxy, new object[] { index }) as string; }
             }

             /// <summary>
             /// Reflects the calls to Dispose to the accessor class.
             /// </summary>
             public void Dispose()
             {
                 // Clearing the field makes a second Dispose call do nothing.
                 if (m_instnaceToProxy != null)
                 {
                     m_instnaceToProxy.Dispose(); 
                     m_instnaceToProxy = null;
                 }
             }
        }
        #endregion
    }
}
