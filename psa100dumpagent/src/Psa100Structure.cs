/*
 * Extends the version 9 panel structure with lookup tables that the constructor loads once from
 * the database. The tables hold webspace to site names, display name to normalized www root,
 * client login to restricted user logins, and client login to custom roles. Domain listings are
 * filtered down to webspaces, so sites reach the dump only through their webspace. Site, www root,
 * user and role lookups read the cached tables. Subscription vhosts and vhosts with error
 * documents enabled are queried live on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using psabackupcommon.Logger;
using psadumpagent;
using psadumpschema;
using psabackupcommon;
using psadumpschema.Types;

namespace psa100dumpagent
{
    public class Psa100Structure : psa9dumpagent.Psa9Structure
    {
        /// <summary>
        /// Maps every id to a "?" so that String.Join can build an IN placeholder list with one
        /// slot per id.
        /// </summary>
        private static Converter<string, string> toPlaceholder = delegate(String s) { return "?"; };

        /// <summary>
        /// Keyed by webspace display name. Every domain without a parent webspace is a key, and a
        /// webspace with no sites maps to an empty list.
        /// </summary>
        protected Dictionary<string, List<string>> m_webspaceSites = new Dictionary<string, List<string>>();
        /// <summary>
        /// Keys are domain display names, or "subdomain.domain" for subdomains; values use
        /// backslashes and are trimmed of leading and trailing backslashes and spaces.
        /// </summary>
        private Dictionary<string, string> m_wwwRoots = new Dictionary<string, string>();
        private Dictionary<string, List<string>> m_users = new Dictionary<string, List<string>>();
        private Dictionary<string, Dictionary<string, string>> m_roles = new Dictionary<string, Dictionary<string, string>>();

        public Psa100Structure(CommonEnv env): base(env)
        {
            // The tables are filled after the base constructor has run. A duplicate key in
            // loadWwwRoots or loadRoles makes Dictionary.Add throw an ArgumentException, which
            // aborts construction.
            loadWebspaces();
            loadWwwRoots();
            loadUsers();
            loadRoles();
        }

        public override string[] GetDomains(string ownerLogin)
        {
            // For example, if base returns "a.com" and "b.com", and b.com is listed as a site of
            // a.com, only "a.com" is returned.
            return extractWebspacesFromDomainsList(base.GetDomains(ownerLogin)).ToArray();
        }

        public override string[] GetAllDomains()
        {
            return extractWebspacesFromDomainsList(base.GetAllDomains()).ToArray();
        }

        public override IList<string> GetDomainIps(string domainName)
        {
            Logger.Debug("GetDomainIps: " + domainName);
            // Names that are not webspace keys get an empty list without querying the base class.
            if (!m_webspaceSites.ContainsKey(domainName))
                return new List<string>();
            return base.GetDomainIps(domainName);
        }

        // List of domain's sites
        public List<string> GetWebspaceSites(string webspaceName)
        {
            if (string.IsNullOrEmpty(webspaceName))
            {
                // An empty string also raises ArgumentNullException here, not only null.
                throw new ArgumentNullException("webspaceName", "Argument contains null or empty string");
            }
            if (!m_webspaceSites.ContainsKey(webspaceName))
            {
                return new List<string>(0);
            }
            // Returns the stored list itself, so a caller that changes it also changes the cached
            // table.
            return m_webspaceSites[webspaceName];
        }

        // Name of a webspace having the site
        public string GetSiteWebspace(string siteName)
        {
            if (string.IsNullOrEmpty(siteName))
            {
                throw new ArgumentNullException("siteName", "Argument contains null or empty string");
            }
            // siteName = webspaceName?
            if (m_webspaceSites.ContainsKey(siteName))
            {
                // A name that is itself a webspace key returns null, the same result as an unknown
                // name.
                return null; // webspace doesn't belong to another webspace
            }
            // Scans every webspace's site list and returns the first one that contains the name.
            foreach (string webspaceName in m_webspaceSites.Keys)
            {
                if (m_webspaceSites[webspaceName].Contains(siteName))
                    return webspaceName;
            }
            return null;
        }

        //Get directory for site www root 
        public string GetSiteWwwRoot(string siteName)
        {
            if (string.IsNullOrEmpty(siteName))
            {
                throw new ArgumentException("Site name is null or empty string", "siteName");
            }
            if (!m_wwwRoots.ContainsKey(siteName))
            {
                // Unlike the user and role lookups, an unknown name throws instead of returning
                // null.
                throw new ArgumentException(string.Format("WWW root for {0} is not found", siteName), "siteName");
            }
            return m_wwwRoots[siteName];
        }

        public List<string> GetUsers(string clientName)
        {
            if (string.IsNullOrEmpty(clientName))
            {
                throw new ArgumentException("Panel client is null or empty string", "clientName");
            }
            if (!m_users.ContainsKey(clientName))
            {
                // Returns null when the client has no restricted users, so callers must handle
                // null, not an empty list.
                return null;
            }
            return m_users[clientName];
        }

        public Dictionary<string, string> GetRoles(string clientName)
        {
            if (string.IsNullOrEmpty(clientName))
            {
                throw new ArgumentException("Panel client is null or empty string", "clientName");
            }
            if (!m_roles.ContainsKey(clientName))
            {
                return null;
            }
            return m_roles[clientName];
        }

        public override IList<string> GetSubscriptionInternalVhosts(string domainName, bool ascName)
        {
            List<String> res = new List<string>(); 
            
            // The id list starts with the webspace's own id, and each site id is appended below,
            // so subdomains of both the webspace and its sites are collected.
            List<String> idList = new List<string> { base.getDomainData(domainName).id };

            // Only sites of hosting type 'vrt_hst' in this webspace are included.
            PSASQLRecordSet sitesRs = Env.db.query(
                @"SELECT `id`, `name`, `displayName` from `domains` where `webspace_id` = ? and `htype` = 'vrt_hst'"
                 , base.getDomainData(domainName).id);

            using (sitesRs)
            {
                while (sitesRs.next())
                {
                    res.Add(ascName ? sitesRs["name"] : sitesRs["displayName"]);
                    idList.Add(sitesRs["id"]);
                }
            }

            // For example, three ids give "?, ?, ?", and each placeholder is bound to the matching
            // entry of idList.ToArray().
            String domainIds = String.Join(", ", idList.ConvertAll<String>(toPlaceholder));

            PSASQLRecordSet subdomainsRs = Env.db.query(
                String.Format(@"SELECT CONCAT(s.`name`, '.', d.`name`), CONCAT(s.`displayName`, '.', d.`displayName`) FROM `subdomains` AS s INNER JOIN domains AS d ON s.dom_id = d.`id` WHERE d.`id` IN ({0})", domainIds)
                                , idList.ToArray());

            using (subdomainsRs)
            {
                while (subdomainsRs.next())
                {
                    // Column 0 joins the subdomain and domain names; column 1 joins their display
                    // names.
                    res.Add(ascName ? subdomainsRs[0] : subdomainsRs[1]);
                }
            }

            return res;
        }
        
        public override List<string> GetVhostsWithEnabledErrorDocs(IEnumerable<string> selectedDomains)
        {
            // The Select is not materialized, so it runs again for each Contains call in the loop
            // below.
            var l_selectedWebspaces = selectedDomains.Select(d => GetDomainAscName(d));
            var res = new List<string>();
            using (var rs = Env.db.query("SELECT name, webspace_id FROM domains INNER JOIN dom_param ON (domains.id = dom_param.dom_id) WHERE param = 'apacheErrorDocs' AND val = 'true'"))
            {
                while (rs.next())
                {
                    // A domain with error documents enabled is kept if it is one of the selected
                    // webspaces, or if its webspace_id equals the id of any selected domain,
                    // meaning it is a site of one of them.
                    if (l_selectedWebspaces.Contains(rs["name"]) || selectedDomains.Any(d => GetDomainId(d) == rs["webspace_id"]))
                        res.Add(rs["name"]);
                }
            }
            using (var rs = Env.db.query("SELECT subdomains.name, domains.name, domains.webspace_id FROM (domains INNER JOIN dom_param ON (domains.id = dom_param.dom_id)) INNER JOIN subdomains ON (domains.id = subdomains.dom_id) WHERE param = 'apacheErrorDocs' AND val = 'true'"))
            {
                while (rs.next())
                {
                    // The same rule applies to subdomains, tested against the parent domain; the
                    // result is "subdomain.parent".
                    if (l_selectedWebspaces.Contains(rs[1]) || selectedDomains.Any(d => GetDomainId(d) == rs[2]))
                        res.Add(rs[0] + "." + rs[1]);
                }
            }
            return res;
        }


        #region Private

        private List<String> extractWebspacesFromDomainsList(String[] domains)
        {
            List<String> res = new List<string>();
            foreach (String domain in domains)
            {
                if (m_webspaceSites.ContainsKey(domain))
                    res.Add(domain);
            }

            return res;
        }

        /// <summary>
        /// The LEFT JOIN gives an empty webspace name for a domain with no webspace_id, so such a
        /// domain becomes its own key. For example, rows (null, "a.com") and ("a.com", "b.com")
        /// produce a.com mapped to ["b.com"]. The domain is never added to its own list.
        /// </summary>
        protected void loadWebspaces()
        {
            using (PSASQLRecordSet rs = Env.db.query("SELECT ws.displayName, d.displayName FROM domains AS d LEFT JOIN domains AS ws ON d.webspace_id = ws.id"))
            {
                while (rs.next())
                {
                    string webspaceAscName = rs[0];
                    string domainAscName = rs[1];
                    if (string.IsNullOrEmpty(webspaceAscName))
                    {
                        webspaceAscName = domainAscName;
                    }
                    if (!m_webspaceSites.ContainsKey(webspaceAscName))
                    {
                        m_webspaceSites.Add(webspaceAscName, new List<string>());
                    }
                    if (domainAscName != webspaceAscName)
                    {
                        m_webspaceSites[webspaceAscName].Add(domainAscName);
                    }
                }
            }
        }

        private void loadWwwRoots()
        {

            using (var rs = Env.db.query("SELECT domains.displayName, hosting.www_root FROM hosting INNER JOIN domains ON hosting.dom_id = domains.id"))
            {
                while (rs.next())
                {
                    // For example, a www root of "/httpdocs/" becomes "httpdocs", since slashes
                    // become backslashes and both ends are trimmed.
                    m_wwwRoots.Add(rs[0], rs[1].Replace('/', '\\').Trim('\\', ' '));
                }
            }

            using (var rs = Env.db.query("SELECT subdomains.displayName, domains.displayName, subdomains.www_root FROM subdomains INNER JOIN domains ON subdomains.dom_id = domains.id"))
            {
                while (rs.next())
                {
                    m_wwwRoots.Add(rs[0]+'.'+rs[1], rs[2].Replace('/', '\\').Trim('\\', ' '));
                }
            }
        }

        private void loadUsers()
        {
            // Groups restricted user logins under the login of their owning client.
            using (var rs = Env.db.query("SELECT smb_users.login, clients.login AS owner FROM smb_users , clients WHERE smb_users.ownerId = clients.id"))
            {
                while (rs.next())
                {
                    var login = rs["owner"];
                    if (!m_users.ContainsKey(login))
                    {
                        m_users.Add(login, new List<string>());
                    }
                    m_users[login].Add(rs["login"]);
                }
            }
        }

        private void loadRoles()
        {
            // Only custom roles (isBuiltIn = 0) are loaded, stored per client login as role id to
            // role name.
            using (var rs = Env.db.query("SELECT clients.login, smb_roles.id, smb_roles.name FROM smb_roles, clients WHERE smb_roles.ownerId = clients.id AND smb_roles.isBuiltIn = 0"))
            {
                while (rs.next())
                {
                    var login = rs["login"];
                    if (!m_roles.ContainsKey(login))
                    {
                        m_roles.Add(login, new Dictionary<string, string>());
                    }
                    m_roles[login].Add(rs["id"], rs["name"]);
                }
            }
        }

        #endregion
    }
}
