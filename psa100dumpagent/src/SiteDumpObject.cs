/*
 * Dumps a site that lives inside a webspace, with most per-domain parts left empty. Databases, web
 * users, FTP users, the system user and limits are left out. Site applications come from the
 * webspace's SiteAppDumpObject passed in, and the only vhost content taken is the site's www root
 * when that directory exists.
 */
using System;
using psadumpschema;
using psadumpagent;
using psadumpschema.Types;
using System.IO;
using psa9dumpagent;


namespace psa100dumpagent
{
    public class SiteDumpObject : PSADomainObject
    {
        private SiteAppDumpObject m_webspaceSiteApps;
        
        public SiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, SiteAppDumpObject webspaceSiteApps)
            : base(dumpAgent, owner, site, webspace)
        {
            m_webspaceSiteApps = webspaceSiteApps;
        }

        /// <summary>
        /// Returns the shared webspace object, so site apps are looked up in the instances it
        /// already parsed.
        /// </summary>
        protected override psa9dumpagent.SiteAppDumpObject getDomainSiteApp()
        {
            return m_webspaceSiteApps;
        }

        /// <summary>
        /// A separate site-app object per site is rejected with NotSupportedException, because the
        /// webspace's object must be used.
        /// </summary>
        protected override psa9dumpagent.SiteAppDumpObject createSiteAppDumpObject()
        {
            throw new NotSupportedException();
        }

        protected override void dumpDatabases()
        {
        }

        protected override WebUser[] dumpWebUsers(Phosting phosting)
        {
            return new WebUser[0];
        }

        protected override FtpUser[] dumpFtpUsers()
        {
            return new FtpUser[0];
        }

        protected override SysUser dumpSysUser(string sysUserId, string domainName)
        {
            return null;
        }

        protected override Limit[] getLimits(string limitId, string decompositionRule, string overusePolicy)
        {
            return null;
        }

        /// <summary>
        /// Adds the www root directory as root content only when it exists on disk; other child
        /// directories are not collected.
        /// </summary>
        protected override void dumpVhostChildDirs(Phosting ret)
        {
            string hostingPath = DumpEnv.GetDomainWwwRootDir(Domain.name);
            if (Directory.Exists(hostingPath))
            {
                addDomainVhostDir(Domain, ret, CidType.VALUE_ROOT, hostingPath, ret);
            }
        }

        protected override void addDomainVhost(Site domain, Phosting phosting, string vhostPath)
        {
        }
    }
}
