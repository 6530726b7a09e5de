/*
 * The panel's accounts and domains as the dump agents need them, read from the panel database:
 * accounts (clients) by id and login, domains by name with their owner, hosting and IP addresses.
 * Hosting and forwarding information is read in Init, after the structure is built, so that a
 * version's structure can read it in its own way (fillPhysicalHostingInfo / fillForwardingInfo).
 */
using System;
using System.Collections.Generic;
using psadumpagent;

namespace psa9dumpagent
{
    /// <summary>
    /// The constructor reads the clients and domains tables, and Init then adds hosting flags.
    /// Every lookup by domain name goes through getDomainData.
    /// </summary>
    public class Psa9Structure : PsaStructure
    {
        /// <summary>
        /// Holds one row of the domains table. name is the display name when one is set, else the
        /// name column, which is always kept in ascName. hasHosting is set only by Init.
        /// </summary>
        public class DomainData
        {
            public string id;
            public string name;
            public string ascName;
            public string guid;
            public string ownerId;
            public bool hasHosting;
            public List<string> ips = new List<string>();
        }

        private readonly CommonEnv m_env;
        /// <summary>
        /// The map is keyed by display name, ignoring case. A later row with the same display name
        /// replaces the earlier entry, while m_domainOrder lists that name twice.
        /// </summary>
        private readonly Dictionary<string, DomainData> m_domains = new Dictionary<string, DomainData>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Domain names in ascending id order, which gives GetDomains and GetAllDomains a stable
        /// order.
        /// </summary>
        private readonly List<string> m_domainOrder = new List<string>();
        /// <summary>
        /// This map (id to login), with login to id and id to type below, is filled in one pass
        /// over clients. Unlike domain names, these lookups are case sensitive.
        /// </summary>
        private readonly Dictionary<string, string> m_accountNames = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_accountIds = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_accountTypes = new Dictionary<string, string>();
        private string m_adminId;

        public Psa9Structure(CommonEnv env)
        {
            m_env = env;
            using (PSASQLRecordSet rs = env.db.query("SELECT id, login, type FROM clients"))
            {
                while (rs.next())
                {
                    m_accountNames[rs["id"]] = rs["login"];
                    m_accountIds[rs["login"]] = rs["id"];
                    m_accountTypes[rs["id"]] = rs["type"];
                    // If several rows have type admin, the last one read wins.
                    if (rs["type"] == "admin")
                        m_adminId = rs["id"];
                }
            }
            using (PSASQLRecordSet rs = env.db.query("SELECT id, name, displayName, guid, cl_id FROM domains ORDER BY id"))
            {
                while (rs.next())
                {
                    DomainData data = new DomainData();
                    data.id = rs["id"];
                    data.ascName = rs["name"];
                    // Example: displayName empty and name "example.com" gives "example.com" for
                    // both name and ascName.
                    data.name = string.IsNullOrEmpty(rs["displayName"]) ? data.ascName : rs["displayName"];
                    data.guid = rs["guid"];
                    data.ownerId = rs["cl_id"];
                    m_domains[data.name] = data;
                    m_domainOrder.Add(data.name);
                }
            }
        }

        public CommonEnv Env { get { return m_env; } }

        /// <summary>
        /// Until this runs, every domain's hasHosting is false.
        /// </summary>
        public override void Init()
        {
            fillPhysicalHostingInfo();
            fillForwardingInfo();
        }

        protected virtual void fillPhysicalHostingInfo()
        {
            fillHosting("SELECT d.displayName FROM domains d, hosting h WHERE h.dom_id = d.id");
        }

        protected virtual void fillForwardingInfo()
        {
            fillHosting("SELECT d.displayName FROM domains d, forwarding f WHERE f.dom_id = d.id");
        }

        private void fillHosting(string query)
        {
            // A domain in either result gets hasHosting true, and the flag is never reset. A
            // display name the map lacks throws BUException from getDomainData and stops Init.
            using (PSASQLRecordSet rs = m_env.db.query(query))
            {
                while (rs.next())
                    getDomainData(rs[0]).hasHosting = true;
            }
        }

        public DomainData getDomainData(string domainName)
        {
            DomainData data;
            // A null name skips TryGetValue, which would throw on a null key. A name missing from
            // the map is then compared with ascName, ignoring case, so callers may pass either the
            // display name or the name column value.
            if (domainName == null || !m_domains.TryGetValue(domainName, out data))
            {
                foreach (DomainData d in m_domains.Values)
                {
                    if (string.Equals(d.ascName, domainName, StringComparison.OrdinalIgnoreCase))
                        return d;
                }
                throw new BUException(string.Format("Domain '{0}' is not found", domainName));
            }
            return data;
        }

        public virtual string[] GetDomains(string ownerLogin)
        {
            string ownerId;
            // An unknown owner gives an empty array, not an exception. Only domains whose cl_id
            // equals the owner's id are returned.
            if (!m_accountIds.TryGetValue(ownerLogin, out ownerId))
                return new string[0];
            List<string> res = new List<string>();
            foreach (string name in m_domainOrder)
            {
                if (m_domains[name].ownerId == ownerId)
                    res.Add(name);
            }
            return res.ToArray();
        }

        public virtual string[] GetAllDomains()
        {
            return m_domainOrder.ToArray();
        }

        /// <summary>Logins of the clients that a reseller owns (all the admin's clients for the admin).</summary>
        public virtual string[] GetClients(string ownerLogin)
        {
            List<string> res = new List<string>();
            // Only rows of type client whose parent is the given owner are returned, ordered by
            // id. For the admin login this gives the admin's own clients, not the clients under
            // resellers.
            using (PSASQLRecordSet rs = m_env.db.query("SELECT c.login FROM clients c, clients o WHERE c.parent_id = o.id AND o.login = '?' AND c.type = 'client' ORDER BY c.id", ownerLogin))
            {
                while (rs.next())
                    res.Add(rs[0]);
            }
            return res.ToArray();
        }

        public virtual string[] GetResellers()
        {
            List<string> res = new List<string>();
            using (PSASQLRecordSet rs = m_env.db.query("SELECT login FROM clients WHERE type = 'reseller' ORDER BY id"))
            {
                while (rs.next())
                    res.Add(rs[0]);
            }
            return res.ToArray();
        }

        public virtual IList<string> GetDomainIps(string domainName)
        {
            List<string> res = new List<string>();
            // Addresses of every IP collection of the domain's services; DISTINCT leaves each
            // address once.
            using (PSASQLRecordSet rs = m_env.db.query(
                "SELECT DISTINCT ip.ip_address FROM IP_Addresses ip, IpAddressesCollections coll, DomainServices ds " +
                "WHERE ds.dom_id = ? AND ds.ipCollectionId = coll.ipCollectionId AND coll.ipAddressId = ip.id", getDomainData(domainName).id))
            {
                while (rs.next())
                    res.Add(rs[0]);
            }
            return res;
        }

        public virtual IList<string> GetSubscriptionInternalVhosts(string domainName, bool ascName)
        {
            List<string> res = new List<string>();
            using (PSASQLRecordSet rs = m_env.db.query("SELECT s.name, s.displayName FROM subdomains s WHERE s.dom_id = ?", getDomainData(domainName).id))
            {
                DomainData data = getDomainData(domainName);
                while (rs.next())
                    res.Add(ascName ? rs[0] + "." + data.ascName : rs[1] + "." + data.name);
            }
            return res;
        }

        public virtual List<string> GetVhostsWithEnabledErrorDocs(IEnumerable<string> selectedDomains)
        {
            // Returns an empty list whatever the selection.
            return new List<string>();
        }

        public string GetDomainId(string domainName) { return getDomainData(domainName).id; }
        public string GetDomainAscName(string domainName) { return getDomainData(domainName).ascName; }
        public string GetDomainGuid(string domainName) { return getDomainData(domainName).guid; }
        public override string GetDomainOwnerId(string domainName) { return getDomainData(domainName).ownerId; }
        public override string GetAdminId() { return m_adminId; }

        public override string GetAccountNameFromId(string accountId)
        {
            string login;
            // Throws for an unknown or null id, unlike GetAccountType, which returns null.
            if (accountId == null || !m_accountNames.TryGetValue(accountId, out login))
                throw new BUException(string.Format("Account with id '{0}' is not found", accountId));
            return login;
        }

        public string GetAccountIdFromName(string login)
        {
            string id;
            if (login == null || !m_accountIds.TryGetValue(login, out id))
                throw new BUException(string.Format("Account '{0}' is not found", login));
            return id;
        }

        public string GetAccountType(string accountId)
        {
            string type;
            // Returns null for an unknown or null id, so a check such as == "reseller" is just
            // false.
            return accountId != null && m_accountTypes.TryGetValue(accountId, out type) ? type : null;
        }

        /// <summary>"shared" or "exclusive": the type of the IP address in the account's IP pool.</summary>
        public override string GetAccountIpType(string accountName, string ipAddress)
        {
            using (PSASQLRecordSet rs = m_env.db.query(
                "SELECT r.type FROM clients c, ip_pool r, IP_Addresses ip WHERE c.login = '?' AND r.id = c.pool_id AND r.ip_address_id = ip.id AND ip.ip_address = '?'",
                accountName, ipAddress))
            {
                // Falls back to "shared" when the account's pool has no row for that address.
                return rs.next() ? rs[0] : "shared";
            }
        }
    }
}
