/*
 * A domain (webspace) or, through the protected constructor, a site of a webspace: its status,
 * IP addresses and limits, its hosting (physical hosting with system user, web and FTP users,
 * subdomains, site applications and virtual host content; or standard / frame forwarding), its
 * mail, mailing list and Tomcat services, and its databases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent
{
    /// <summary>
    /// Dumps one domain from the panel database: the domains row, IP addresses and limits, then the
    /// hosting of its type, the mail, mailing list and Tomcat services, and the databases, each
    /// part skipped according to the dump env flags.
    /// </summary>
    public class PSADomainObject : PSADumpObject
    {
        /// <summary>
        /// Typed as Site so that a subclass can use the protected constructor for a site; the
        /// public constructor stores a Domain here.
        /// </summary>
        protected Site m_domain;
        /// <summary>
        /// Filled on first use by domainParams and kept for the rest of this object's dump.
        /// </summary>
        private Dictionary<string, string> m_domainParams;
        /// <summary>
        /// Created and dumped only once by getDomainSiteApp, then shared by the domain, its
        /// subdomains and dumpDatabases.
        /// </summary>
        private SiteAppDumpObject m_siteApps;

        public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Domain domain) : base(dumpAgent, owner)
        {
            m_domain = domain;
            // The query uses m_domain.id, so the Domain that is passed in must already carry its
            // id.
            m_domain.ownerGuid = getOwnerGuid();
            // The parent in the schema comes from the agent's GetDomainParentInSchema and may
            // differ from the owner that is passed in.
            DumpAgent.FsCreator.RegistryObjectPath(domain, dumpAgent.GetDomainParentInSchema(domain, owner), "domains", domain.name);
        }

        /// <summary>
        /// Leaves m_domain unset, so a subclass using this constructor must set it before anything
        /// reads Domain.
        /// </summary>
        protected PSADomainObject(Psa9DumpAgent dumpAgent, object owner) : base(dumpAgent, owner) { }

        public Site Domain { get { return m_domain; } }

        /// <summary>The domain's parameters (dom_param).</summary>
        protected Dictionary<string, string> domainParams
        {
            get
            {
                // The first read runs one query and later reads return the same dictionary. When a
                // param has several rows, the last row wins, e.g. rows ('x','a') then ('x','b')
                // leave x = 'b'.
                if (m_domainParams == null)
                {
                    m_domainParams = new Dictionary<string, string>();
                    using (PSASQLRecordSet rs = Db.query("SELECT `param`, `val` FROM `dom_param` WHERE `dom_id` = ?", Domain.id))
                    {
                        while (rs.next())
                            m_domainParams[rs["param"]] = rs["val"];
                    }
                }
                return m_domainParams;
            }
        }

        protected string getOwnerGuid()
        {
            using (PSASQLRecordSet rs = Db.query("SELECT c.`guid` FROM `clients` c, `domains` d WHERE d.`cl_id` = c.`id` AND d.`id` = ?", m_domain.id))
            {
                // Null when no clients row joins to the domain's cl_id.
                return rs.next() ? rs[0] : null;
            }
        }

        public override void dump()
        {
            string hostingType, limitsId;
            using (PSASQLRecordSet rs = Db.query("SELECT `status`, `htype`, `limits_id` FROM `domains` WHERE `id` = ?", Domain.id))
            {
                // A missing domains row stops this domain's dump with a BUException.
                if (!rs.next())
                    throw new BUException(string.Format("Domain '{0}' is not found", Domain.name));
                Domain.properties.status = createStatus(rs["status"]);
                hostingType = rs["htype"];
                limitsId = rs["limits_id"];
            }
            dumpDomainIpAddresses();
            // This is the first read of domainParams in dump(), so the dom_param query runs here.
            Domain.limitsAndPermissions.limit = getLimits(limitsId, null, DumpAgent.DumpersFactory.OverusePolicyDumper.getOverusePolicy(domainParams));
            dumpHosting(hostingType);
            // OnlyDatabase skips mail, mailing lists and Tomcat, and OnlyMail skips databases;
            // with neither flag set, all four are dumped.
            if (!DumpEnv.OnlyDatabase)
            {
                Domain.mailsystem = dumpMailSystem();
                Domain.maillists = dumpMailLists();
                Domain.tomcat = dumpTomCat();
            }
            if (!DumpEnv.OnlyMail)
                dumpDatabases();
            // Hook for subclasses, run last, after every other part of the domain is dumped.
            dumpDomainExtra();
        }

        protected virtual void dumpDomainExtra()
        {
        }

        protected virtual void dumpDomainIpAddresses()
        {
            // A new list replaces any earlier one, so calling this twice does not duplicate IPs.
            Domain.properties.ip = new List<Ip>();
            foreach (string ip in PsaStructure.GetDomainIps(Domain.name))
                Domain.properties.ip.Add(dumpDomainIp(ip));
        }

        protected Ip dumpDomainIp(string ipAddress)
        {
            Ip ip = new Ip();
            ip.ipAddress = new CIpAddress(ipAddress);
            // The owner account is found from the domain name, so every IP of the domain is typed
            // for the same account.
            string owner = PsaStructure.GetAccountNameFromId(PsaStructure.GetDomainOwnerId(Domain.name));
            ip.ipType = IpTypeEntity.Parse(PsaStructure.GetAccountIpType(owner, ipAddress), true);
            return ip;
        }

        /// <summary>The certificates of the domain's IP addresses.</summary>
        protected virtual List<string> getDefaultCertsIds()
        {
            List<string> certs = new List<string>();
            // DISTINCT returns a certificate once, even when several of the domain's IP addresses
            // share it.
            using (PSASQLRecordSet rs = Db.query(
                "SELECT DISTINCT ip.`ssl_certificate_id` FROM `DomainServices` ds, `IpAddressesCollections` coll, `IP_Addresses` ip " +
                "WHERE ds.`dom_id` = ? AND ds.`ipCollectionId` = coll.`ipCollectionId` AND coll.`ipAddressId` = ip.`id`", Domain.id))
            {
                while (rs.next())
                    certs.Add(rs[0]);
            }
            return certs;
        }

        /// <summary>Dumps the hosting of the domain's hosting type (domains.htype).</summary>
        protected virtual void dumpHosting(string hostingType)
        {
            // Any htype other than these three dumps no hosting at all: phosting, shostingObject
            // and fhostingObject all stay unset.
            switch (hostingType)
            {
                case "vrt_hst":
                    dumpPhosting();
                    break;
                case "std_fwd":
                    dumpShosting();
                    break;
                case "frm_fwd":
                    dumpFhosting();
                    break;
            }
        }

        protected virtual void dumpShosting()
        {
            // Standard and frame forwarding both take their URL from the same forwarding row;
            // without a row the url is null.
            Domain.shostingObject = new Forwarding();
            Domain.shostingObject.url = getForwardingTarget(Domain);
        }

        protected virtual void dumpFhosting()
        {
            Domain.fhostingObject = new Forwarding();
            Domain.fhostingObject.url = getForwardingTarget(Domain);
        }

        protected string getForwardingTarget(Site domain)
        {
            using (PSASQLRecordSet rs = Db.query("SELECT `redirect` FROM `forwarding` WHERE `dom_id` = ?", domain.id))
            {
                return rs.next() ? rs[0] : null;
            }
        }

        protected virtual void dumpPhosting()
        {
            // A domain's phosting property holds DomainPhosting; a webspace's site (10.x) keeps Phosting.
            Domain.phosting = Domain is Domain ? dumpPhosting<DomainPhosting>() : dumpPhosting<Phosting>();
        }

        /// <summary>The physical hosting of the domain (hosting row), with its users, subdomains, applications and content.</summary>
        protected T dumpPhosting<T>() where T : Phosting, new()
        {
            // SELECT * is used because the sys_user_id column is read by name below.
            using (PSASQLRecordSet rs = Db.query("SELECT * FROM `hosting` WHERE `dom_id` = ?", Domain.id))
            {
                if (!rs.next())
                    throw new BUException(string.Format("Hosting of domain '{0}' is not found", Domain.name));
                T phosting = new T();
                // The phosting's path is registered right after it is created, before any users,
                // applications or content are attached to it.
                DumpAgent.FsCreator.RegistryPhostingObjectPath(phosting, Domain.id, Domain);
                phosting.preferences = new PhostingPreferences();
                // The system user is null when sys_user_id has no sys_users row.
                phosting.preferences.sysuser = dumpSysUser(rs.getItemByName("sys_user_id"), Domain.name);
                phosting.webusers = dumpWebUsers(phosting);
                phosting.ftpusers = dumpFtpUsers();
                // The first call to getDomainSiteApp creates and dumps the applications; the
                // subdomains and databases below reuse that same object.
                SappInstalled[] apps = getDomainSiteApp().dumpDomainSiteApp(phosting, Domain);
                // The applications element is set only when at least one application is found, and
                // the subdomains element below follows the same rule.
                if (apps != null && apps.Length > 0)
                {
                    phosting.applications = new PhostingApplications();
                    phosting.applications.sappInstalled = apps;
                }
                Subdomain[] subdomains = dumpSubDomains(phosting);
                if (subdomains.Length > 0)
                {
                    phosting.subdomains = new Subdomains();
                    phosting.subdomains.subdomain = subdomains;
                }
                string vhostPath = DumpEnv.getDomainRootDir(Domain.name);
                // Content is added only in a full dump: ConfigurationOnly, OnlyMail or
                // OnlyDatabase each skip both the vhost folder and its child directories.
                if (!DumpEnv.ConfigurationOnly && !DumpEnv.OnlyMail && !DumpEnv.OnlyDatabase)
                {
                    if (Directory.Exists(vhostPath))
                        addDomainVhost(Domain, phosting, vhostPath);
                    // Runs even when the vhost folder is missing, because it checks for its own
                    // directory.
                    dumpVhostChildDirs(phosting);
                }
                return phosting;
            }
        }

        protected virtual SysUser dumpSysUser(string sysUserId, string domainName)
        {
            using (PSASQLRecordSet rs = Db.query("SELECT `login` FROM `sys_users` WHERE `id` = ?", sysUserId))
            {
                if (!rs.next())
                    return null;
                SysUser user = new SysUser();
                user.name = rs[0];
                return user;
            }
        }

        protected virtual WebUser[] dumpWebUsers(Phosting phosting)
        {
            List<WebUser> res = new List<WebUser>();
            // The inner join leaves out any web user whose sys_user_id has no sys_users row; the
            // FTP users below are read the same way.
            using (PSASQLRecordSet rs = Db.query("SELECT s.`login` FROM `web_users` w, `sys_users` s WHERE w.`sys_user_id` = s.`id` AND w.`dom_id` = ?", Domain.id))
            {
                while (rs.next())
                {
                    WebUser user = new WebUser();
                    user.name = rs[0];
                    res.Add(user);
                }
            }
            return res.ToArray();
        }

        protected virtual FtpUser[] dumpFtpUsers()
        {
            List<FtpUser> res = new List<FtpUser>();
            using (PSASQLRecordSet rs = Db.query("SELECT s.`login` FROM `ftp_users` f, `sys_users` s WHERE f.`sys_user_id` = s.`id` AND f.`dom_id` = ?", Domain.id))
            {
                while (rs.next())
                {
                    FtpUser user = new FtpUser();
                    user.name = rs[0];
                    res.Add(user);
                }
            }
            return res.ToArray();
        }

        protected virtual Subdomain[] dumpSubDomains(Phosting phosting)
        {
            List<Subdomain> res = new List<Subdomain>();
            // Ordering by id keeps the subdomains in a stable order from one dump to the next.
            using (PSASQLRecordSet rs = Db.query("SELECT * FROM `subdomains` WHERE `dom_id` = ? ORDER BY `id`", Domain.id))
            {
                while (rs.next())
                {
                    Subdomain subdomain = new Subdomain();
                    fillSubdomainGeneralSettings(phosting, subdomain, rs);
                    subdomain.hostingType = getSubdomainHostingType(rs);
                    dumpSubdomainSysUser(subdomain);
                    // The applications of each subdomain are looked for under the www root that
                    // DumpEnv gives for the domain and subdomain names.
                    SappInstalled[] apps = getDomainSiteApp().dumpSubdomianSiteApp(subdomain, DumpEnv.getSubDomainWwwRootDir(Domain.name, subdomain.name));
                    if (apps != null && apps.Length > 0)
                    {
                        subdomain.applications = new PhostingApplications();
                        subdomain.applications.sappInstalled = apps;
                    }
                    res.Add(subdomain);
                }
            }
            return res.ToArray();
        }

        protected virtual void fillSubdomainGeneralSettings(Phosting phosting, Subdomain subdom, PSASQLRecordSet rs)
        {
            // displayName is used when it is non-empty, otherwise name; e.g. displayName '' and
            // name 'blog' give 'blog'.
            subdom.name = string.IsNullOrEmpty(rs["displayName"]) ? rs["name"] : rs["displayName"];
            subdom.wwwRoot = rs["www_root"];
        }

        protected virtual SubdomainHostingTypeEntity getSubdomainHostingType(PSASQLRecordSet rs)
        {
            // Every subdomain gets native hosting here; subclasses may read the row to choose
            // another type.
            return new SubdomainHostingTypeEntity(SubdomainHostingType.HOST_NATIVE);
        }

        /// <summary>The subdomain's own system user (subdomains.sys_user_id), when it has one.</summary>
        protected virtual void dumpSubdomainSysUser(Subdomain subdomain)
        {
            using (PSASQLRecordSet rs = Db.query("SELECT `sys_user_id` FROM `subdomains` WHERE `dom_id` = ? AND `name` = '?'", Domain.id, subdomain.name))
            {
                // An empty or '0' sys_user_id means the subdomain has no user of its own, so
                // subdomain.sysuser stays unset.
                if (rs.next() && !string.IsNullOrEmpty(rs[0]) && rs[0] != "0")
                    subdomain.sysuser = dumpSysUser(rs[0], Domain.name);
            }
        }

        /// <summary>Dumps the domain's whole virtual host folder as the phosting's content.</summary>
        protected virtual void addDomainVhost(Site domain, Phosting phosting, string vhostPath)
        {
            // The phosting is passed both as the object that receives the content and as its
            // owner.
            DumpAgent.ContentBuilder.AddDomainVhost(domain.name, phosting, vhostPath, phosting);
        }

        /// <summary>The document root of the domain, as a part of its virtual host content.</summary>
        protected virtual void dumpVhostChildDirs(Phosting ret)
        {
            // The www root is checked for on its own, separately from the vhost folder.
            string wwwRoot = DumpEnv.GetDomainWwwRootDir(Domain.name);
            if (Directory.Exists(wwwRoot))
                addDomainVhostDir(Domain, ret, CidType.VALUE_ROOT, wwwRoot, ret);
        }

        protected void addDomainVhostDir(Site domain, object obj, CidType cidType, string directory, object owner)
        {
            // The name of the CID type also serves as the file prefix of the content.
            DumpAgent.ContentBuilder.AddDomainVhostDir(domain, obj, cidType, directory, owner, cidType.ToString());
        }

        /// <summary>
        /// Returns null here, so no Site Builder settings are dumped unless a subclass supplies
        /// them; the method below does the same.
        /// </summary>
        protected virtual SbDomain dumpVHostSiteBuilderSettings(string vhostId, string vhostType, object contentHolder)
        {
            return null;
        }

        protected virtual SbDomain dumpSiteBuilderSettingsFromDomParams()
        {
            return null;
        }

        /// <summary>The site applications of the domain, read once.</summary>
        protected virtual SiteAppDumpObject getDomainSiteApp()
        {
            // dump() runs only on the first call, so the applications are read once however many
            // callers use them.
            if (m_siteApps == null)
            {
                m_siteApps = createSiteAppDumpObject();
                m_siteApps.dump();
            }
            return m_siteApps;
        }

        protected virtual SiteAppDumpObject createSiteAppDumpObject()
        {
            return new SiteAppDumpObject(DumpAgent, Domain);
        }

        private string getServiceStatus(string type)
        {
            // Returns null when the domain has no DomainServices row of that type, and the callers
            // below then dump no element for that service.
            using (PSASQLRecordSet rs = Db.query("SELECT `status` FROM `DomainServices` WHERE `dom_id` = ? AND `type` = '?'", Domain.id, type))
            {
                return rs.next() ? rs[0] : null;
            }
        }

        protected virtual Mailsystem dumpMailSystem()
        {
            string status = getServiceStatus("mail");
            if (status == null)
                return null;
            Mailsystem mailsystem = new Mailsystem();
            mailsystem.properties = new MailsystemProperties();
            mailsystem.properties.status = createStatus(status);
            mailsystem.mailusers = dumpMailUsers(mailsystem, null);
            return mailsystem;
        }

        protected virtual List<MailUser> dumpMailUsers(Mailsystem mailsys, Cid saContentCid)
        {
            // A mail dumper is created for the domain on every call; the mailsystem and CID
            // arguments are not passed on to it.
            return DumpAgent.DumpersFactory.CreateMailDumper(Domain).dumpMailUsers();
        }

        protected virtual MailLists dumpMailLists()
        {
            string status = getServiceStatus("maillist");
            if (status == null)
                return null;
            MailLists lists = new MailLists();
            lists.status = createStatus(status);
            return lists;
        }

        protected virtual Tomcat dumpTomCat()
        {
            string status = getServiceStatus("tomcat");
            if (status == null)
                return null;
            Tomcat tomcat = new Tomcat();
            tomcat.status = createStatus(status);
            return tomcat;
        }

        /// <summary>The domain's databases; those of its site applications are dumped with the applications.</summary>
        protected virtual void dumpDatabases()
        {
            // Ids are compared as strings, so an application's database is skipped only when the
            // ids match exactly.
            List<string> appDbs = new List<string>(getDomainSiteApp().GetDatabaseIds());
            List<Database> res = new List<Database>();
            using (PSASQLRecordSet rs = Db.query("SELECT `id` FROM `data_bases` WHERE `dom_id` = ? ORDER BY `id`", Domain.id))
            {
                while (rs.next())
                {
                    if (!appDbs.Contains(rs[0]))
                        res.Add(dumpDatabase(rs[0]));
                }
            }
            // Null rather than an empty array when the domain has no databases left to dump.
            Domain.databases = res.Count > 0 ? res.ToArray() : null;
        }
    }
}
