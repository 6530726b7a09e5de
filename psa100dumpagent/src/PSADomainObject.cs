/*
 * Dumps one domain in one of two roles. As a webspace (first constructor, m_webspace null), it
 * builds DomainPhosting and creates a nested dump object for each site through the agent's
 * CreateSiteDumpObject. As a site inside a webspace (second constructor, m_webspace set), it
 * reuses the base hosting dump. Several methods branch on m_webspace. Site and subdomain www roots
 * are cut down to paths relative to the owning webspace's root directory. dumpDomainExtra then
 * adds vendor, subscription, permissions, external id, status, mobile integration, restricted
 * users and roles, and the owner name, with lookups served by Psa100Structure.
 */
using System;
using System.Collections.Generic;
using psabackupcommon.Logger;
using psa9dumpagent;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa100dumpagent
{
    public class PSADomainObject : psa9dumpagent.PSADomainObject
    {
        /// <summary>
        /// Key in domainParams that, when present, becomes phosting.siteBuilderSiteId and triggers
        /// the SiteBuilderDumpObject content dump.
        /// </summary>
        protected const string PARAM_SITE_BUILDER_SITE_ID = "site_builder_site_id";
        /// <summary>
        /// Together with the prefix and DNS target keys, this key is needed by dumpUnityMobile; if
        /// any of the three is absent, no integration is written.
        /// </summary>
        protected const string PARAM_UNITY_MOBILE_SITE_KEY = "unity_mobile_site_key";
        protected const string PARAM_UNITY_MOBILE_SITE_PREFIX = "unity_mobile_site_prefix";
        protected const string PARAM_UNITY_MOBILE_SITE_DNS_TARGET = "unity_mobile_site_dns_target";
        protected PSADumpObjectExt m_dumpObjectExt;
        /// <summary>
        /// Null when this object dumps a webspace; otherwise the webspace that owns the dumped
        /// site.
        /// </summary>
        protected readonly Domain m_webspace;

        #region Initialization

        /** Dump a webspace */
        public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Domain domain)
            : base(dumpAgent, owner, domain)
        {
            m_dumpObjectExt = new PSADumpObjectExt(this);
        }

        /** Dump a webspace's site */
        public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace)
            : base(dumpAgent, owner)
        {
            // The shorter base constructor is used, so the site is assigned here and its owner
            // GUID is filled in explicitly.
            m_domain = site;
            m_domain.ownerGuid = getOwnerGuid();
            m_webspace = webspace;
            // callbacks registration
            DumpAgent.FsCreator.RegistrySiteObjectPath(site, webspace, dumpAgent.GetDomainParentInSchema(webspace, Owner));
            m_dumpObjectExt = new PSADumpObjectExt(this);
        }

        #endregion

        public Psa100Structure PsaStructure
        {
            // Casts the base structure, so the environment must hold a Psa100Structure instance or
            // an InvalidCastException is thrown.
            get { return (Psa100Structure)base.PsaStructure; }
        }

        #region Dump

        private void dumpWebspaceStatus()
        {
            // Only webspaces get a webspace status; sites return at once.
            if (m_webspace != null)
                return;
            using (var rs = Db.query("SELECT webspace_status FROM `domains` WHERE `name` = '?'", Domain.ascName))
            {
                rs.next();
                Domain.properties.webspaceStatus = createStatus(rs["webspace_status"]);
            }
        }

        /// <summary>
        /// Runs only in migration mode, and only for a webspace whose schema parent is a
        /// MigrationDump. The owning account's users and roles are attached to that MigrationDump,
        /// and each user's subscriptionName is set to this domain. Any exception is reported
        /// through onError and swallowed, so the rest of the domain dump continues.
        /// </summary>
        protected virtual void dumpSmbUsersAndRoles()
        {
            if (!DumpEnv.Params.MigrationMode)
                return;
            try
            {
                if (m_webspace == null && ((Domain) Domain).ParentInSchema is MigrationDump)
                {
                    var migrationDump = (MigrationDump) ((Domain) Domain).ParentInSchema;
                    // Resolves the domain's owner id, then that account's name, both from the
                    // preloaded structure.
                    string accountId = DumpEnv.PsaStructure.GetDomainOwnerId(Domain.name);
                    var ownerName = DumpEnv.PsaStructure.GetAccountNameFromId(accountId);
                    m_dumpObjectExt.dumpUsers(migrationDump, ownerName);
                    m_dumpObjectExt.dumpRoles(migrationDump, ownerName);
                    if (migrationDump.Users != null)
                        // subscriptionName = myDomainName
                        migrationDump.Users.ForEach(user => user.subscriptionName = Domain.name);
                }
            }
            catch (Exception e)
            {
                DumpEnv.onError("Cannot backup restricted users and roles", e);
            }
        }

        /// <summary>
        /// The vendor query throws BUException when the domains row is missing, which stops the
        /// remaining steps. Vendor data is filled only when GetSiteWebspace returns null, which
        /// covers webspaces and names that belong to no webspace. External id and webspace status
        /// are skipped in conflicts mode, and the owner name is set only for webspaces.
        /// </summary>
        protected override void dumpDomainExtra()
        {
            using (var rs = Db.query("SELECT vendor_id FROM `domains` WHERE `name` = '?'", Domain.ascName))
            {
                if (!rs.next())
                    throw new BUException(string.Format("Could not found domain '{0}' in the database!", Domain.ascName));
                if (PsaStructure.GetSiteWebspace(Domain.name) == null)
                {
                    Tuple<string, string> vendorInfo = m_dumpObjectExt.getVendorInfo(rs["vendor_id"]);
                    Domain.vendor_guid = string.IsNullOrEmpty(vendorInfo.Item1) ? null : vendorInfo.Item1;
                    Domain.vendor_login = string.IsNullOrEmpty(vendorInfo.Item2) ? null : vendorInfo.Item2;
                }
            }
            // dump subscription
            var subscription = ((Dumpers.DumpersFactory) DumpAgent.DumpersFactory).SubscriptionDumper.getSubscription(Domain.id,
                "domain");
            if (subscription != null)
                Domain.preferences.subscription = subscription;
            string domainPermissiosCollection = getDomainPermissiosCollectionId();
            // A permissions id of null, empty or "0" means no permission collection, so none is
            // dumped.
            if (!string.IsNullOrEmpty(domainPermissiosCollection) && domainPermissiosCollection != "0")
            {
                DumpEnv.addDebug("Dump domain permissions");
                Domain.limitsAndPermissions.permission = base.getPermissions(domainPermissiosCollection);
            }
            if (!DumpEnv.Params.ForConflicts)
            {
                dumpExternalId();
                dumpWebspaceStatus();
            }
            dumpUnityMobile();
            dumpSmbUsersAndRoles();
            if (m_webspace==null)
                Domain.ownerName = DumpEnv.PsaStructure.GetAccountNameFromId(DumpEnv.PsaStructure.GetDomainOwnerId(Domain.name));
        }

        /// <summary>
        /// Returns null when the domains row is missing or has no permissions id.
        /// </summary>
        protected virtual string getDomainPermissiosCollectionId()
        {
            string res = null;
            using (var rs = Db.query("SELECT permissions_id FROM `domains` WHERE `name` = '?'", Domain.ascName))
            {
                if (rs.next())
                    res = rs["permissions_id"];
            }
            return res;
        }

        private void dumpUnityMobile()
        {
            // All three domain parameters must be present; the integration then holds exactly one
            // site built from them.
            if (!domainParams.ContainsKey(PARAM_UNITY_MOBILE_SITE_DNS_TARGET)
                || !domainParams.ContainsKey(PARAM_UNITY_MOBILE_SITE_KEY)
                || !domainParams.ContainsKey(PARAM_UNITY_MOBILE_SITE_PREFIX))
                return;
            var integration = new DomainUnityMobileIntegration();
            var sites = new List<UnityMobileSite>(1);
            var site = new UnityMobileSite();
            site.dnsTarget = domainParams[PARAM_UNITY_MOBILE_SITE_DNS_TARGET];
            site.key = domainParams[PARAM_UNITY_MOBILE_SITE_KEY];
            site.prefix = domainParams[PARAM_UNITY_MOBILE_SITE_PREFIX];
            sites.Add(site);
            integration.sites = sites;
            Domain.preferences.unityMobileIntegration = integration;
        }

        private void dumpExternalId()
        {
            using (var rs = Db.query("SELECT external_id from domains where guid = '?'", Domain.guid))
            {
                if (rs.next() && !string.IsNullOrEmpty(rs["external_id"]))
                    Domain.externalId = rs["external_id"];
            }
        }

        /// <summary>
        /// Site branch: the base method fills Domain.phosting, and its wwwRoot is cut after the
        /// webspace root plus one separator. For example, with root "C:\vhosts\ex.com" (16
        /// characters) and www root "C:\vhosts\ex.com\site1", Substring(17) gives "site1". Webspace
        /// branch: the same cut is made against the domain's own root.
        /// </summary>
        protected override void dumpPhosting()
        {
            Phosting phosting = null;
            if (m_webspace != null)
            {
                base.dumpPhosting();
                Domain.phosting.wwwRoot = DumpEnv.GetDomainWwwRootDir(Domain.name)
                    .Substring(DumpEnv.getDomainRootDir(PsaStructure.GetSiteWebspace(Domain.name)).Length + 1);
                phosting = Domain.phosting;
            }
            else
            {
                try
                {
                    Domain schemaDomain = (Domain) Domain;
                    // The webspace branch dumps this webspace's sites as part of its hosting. If
                    // anything fails, Domain.phosting is reset to null before rethrowing, so no
                    // partially built hosting stays on the domain.
                    schemaDomain.phosting = dumpPhosting<DomainPhosting>();
                    schemaDomain.phosting.sites = dumpSites();
                    schemaDomain.phosting.wwwRoot =
                        DumpEnv.GetDomainWwwRootDir(Domain.name).Substring(DumpEnv.getDomainRootDir(Domain.name).Length +
                                                                           1);
                    phosting = schemaDomain.phosting;
                }
                catch (Exception)
                {
                    Domain.phosting = null;
                    throw;
                }
            }
            // site builder site id
            if (domainParams.ContainsKey(PARAM_SITE_BUILDER_SITE_ID))
            {
                // The site id is recorded even when the content dump is skipped in conflicts mode
                // or fails. A failure only adds a warning.
                phosting.siteBuilderSiteId = domainParams[PARAM_SITE_BUILDER_SITE_ID];
                try
                {
                    if (!DumpEnv.Params.ForConflicts)
                        new SiteBuilderDumpObject(DumpAgent, Domain, phosting).dump();
                }
                catch (Exception e)
                {
                    DumpEnv.addWarning("Unable to backup Site Builder content on site " + Domain.name, e.Message);
                }
            }
        }

        /// <summary>
        /// Waits for the agent's mail content save before any site dump starts. Each site is then
        /// built from PsaStructure lookups and dumped with this webspace as parent. Returns null
        /// instead of an empty Sites object when the webspace has no sites.
        /// </summary>
        private Sites dumpSites()
        {
            DumpAgent.WaitForMailContentSave();
            DumpEnv.addDebug("Dumping webspace sites started");
            List<Site> ret = new List<Site>();
            foreach (string siteName in PsaStructure.GetWebspaceSites(Domain.name))
            {
                DumpEnv.addDebug("Dumping site " + siteName);
                var site = new Site(PsaStructure.GetDomainId(siteName), siteName,
                    PsaStructure.GetDomainAscName(siteName), PsaStructure.GetDomainGuid(siteName));
                ((Psa100DumpAgent) DumpAgent).CreateSiteDumpObject(DumpAgent, Owner, site, (Domain) Domain, (SiteAppDumpObject) getDomainSiteApp()).dump();
                ret.Add(site);
            }
            if (ret.Count == 0)
                return null;
            var sitesAll = new Sites();
            sitesAll.site = ret.ToArray();
            DumpEnv.addDebug("Dumping webspace sites finished");
            return sitesAll;
        }

        protected override void dumpSubdomainSysUser(Subdomain subdomain)
        {
            //Psa10 webspaces don't have personal systems user
            return;
        }

        /// <summary>
        /// The base subdomains have their wwwRoot cut after the owning webspace's root plus one
        /// separator; for a webspace, that root is its own.
        /// </summary>
        protected override Subdomain[] dumpSubDomains(Phosting phosting)
        {
            Subdomain[] subdomains = base.dumpSubDomains(phosting);
            //Необходимо сделать относительными пути сайтов вебспейса.
            string webspace = PsaStructure.GetSiteWebspace(Domain.name);
            if (webspace == null)
                webspace = Domain.name;
            int offset = DumpEnv.getDomainRootDir(webspace).Length + 1;
            foreach (var subdomain in subdomains)
            {
                subdomain.wwwRoot =
                    DumpEnv.getSubDomainWwwRootDir(Domain.name, subdomain.name).Substring(
                        offset);
            }
            return subdomains;
        }

        protected override psa9dumpagent.SiteAppDumpObject createSiteAppDumpObject()
        {
            return new SiteAppDumpObject(DumpAgent, Domain);
        }

        protected override SubdomainHostingTypeEntity getSubdomainHostingType(PSASQLRecordSet rs)
        {
            // Returns HOST_NATIVE for every subdomain and ignores the record set.
            return new SubdomainHostingTypeEntity(SubdomainHostingType.HOST_NATIVE);
        }

        protected override void dumpHosting(string hostingType)
        {
            // Mail-only dump of a webspace that has sites: hosting content is skipped, but a
            // minimal DomainPhosting with the sys user and the sites is still built. Nothing is
            // set if there is no hosting row. Every other case goes to the base method.
            if (m_webspace == null && DumpEnv.OnlyMail && PsaStructure.GetWebspaceSites(Domain.name).Count > 0)
            {
                using (var rs = Db.query("SELECT * FROM hosting WHERE dom_id = ?", Domain.id))
                {
                    if (!rs.next())
                        return;
                    var phosting = new DomainPhosting();
                    // The phosting object is registered with FsCreator before it is filled and
                    // attached to the domain.
                    DumpAgent.FsCreator.RegistryPhostingObjectPath(phosting, Domain.id, Domain);
                    phosting.preferences = new PhostingPreferences();
                    phosting.preferences.sysuser = dumpSysUser(rs.getItemByName("sys_user_id"), Domain.name);
                    phosting.sites = dumpSites();
                    ((Domain) Domain).phosting = phosting;
                }
            }
            else
            {
                base.dumpHosting(hostingType);
            }
        }

        protected override SbDomain dumpVHostSiteBuilderSettings(string vhostId, string vhostType, object contentHolder)
        {
            return null;

        }

        protected override SbDomain dumpSiteBuilderSettingsFromDomParams()
        {
            return null;

        }

        /// <summary>
        /// Each mail user returned by the base dump is then linked to its restricted user.
        /// </summary>
        protected override List<MailUser> dumpMailUsers(Mailsystem mailsys, Cid saContentCid)
        {
            var mailusers = base.dumpMailUsers(mailsys, saContentCid);
            DumpEnv.addDebug("Dumping mailusers references");
            foreach (var mailuser in mailusers)
            {
                dumpMailUserReference(mailuser);
            }
            return mailusers;
        }

        /// <summary>
        /// Links the mail user to the uuid of the smb user joined through mail.userId, leaving
        /// userGuid unset when there is no match. Errors become a warning for this mail user only,
        /// so the other mail users are still processed.
        /// </summary>
        protected virtual void dumpMailUserReference(MailUser mailuser)
        {
            try
            {
                DumpEnv.addDebug("User " + mailuser.name);
                using (var rs = Db.query(
                    "SELECT uuid FROM smb_users INNER JOIN mail ON mail.userId = smb_users.id where mail.id = ?",
                    mailuser.id))
                {
                    if (rs.next())
                        mailuser.userGuid = rs["uuid"];
                }
            }
            catch (Exception e)
            {
                DumpEnv.addWarning(string.Format("Unable dump user referenced by mailuser {0}", mailuser.name),
                    e.Message);
            }
        }

        #endregion
    }
}
