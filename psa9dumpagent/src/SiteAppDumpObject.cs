/*
 * The site applications of a domain: a version's object reads the installed applications in
 * dump() and gives them for the domain and its subdomains, with their databases and content. The
 * panel 9 agent reads no applications, so its domains and subdomains have none.
 */
using System.IO;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent
{
    public class SiteAppDumpObject : PSADumpObject
    {
        private readonly Site m_domain;

        public SiteAppDumpObject(Psa9DumpAgent dumpAgent, Site domain) : base(dumpAgent, domain)
        {
            m_domain = domain;
        }

        public Site Domain { get { return m_domain; } }

        public override void dump()
        {
        }

        /// <summary>Ids of the databases that the domain's applications use.</summary>
        public virtual string[] GetDatabaseIds()
        {
            return new string[0];
        }

        public virtual string[] GetCustomButtonIds()
        {
            return new string[0];
        }

        public virtual SappInstalled[] dumpDomainSiteApp(Phosting phosting, Site domain)
        {
            return new SappInstalled[0];
        }

        public virtual SappInstalled[] dumpSubdomianSiteApp(Subdomain subdomain, string vhostPath)
        {
            return new SappInstalled[0];
        }

        protected Database doDumpDatabase(object contentOwner, string ownerGuid, string dbId)
        {
            return dumpDatabase(dbId);
        }

        protected virtual string getSiteAppCgiBinDirectory(object owner, SappInstalled siteApp, string vhostDir)
        {
            return Path.Combine(Path.Combine(vhostDir, "cgi-bin"), siteApp.sappInstalldir.sappPrefix);
        }

        /// <summary>The application's cgi-bin folder as its content.</summary>
        protected virtual void dumpSiteAppContent(object owner, SappInstalled siteApp, string vhostDir)
        {
            if (DumpEnv.ConfigurationOnly)
                return;
            string cgiBin = getSiteAppCgiBinDirectory(owner, siteApp, vhostDir);
            if (Directory.Exists(cgiBin))
                addDirectoryToContent(siteApp, CidType.sappPackageContent, cgiBin, owner, "sapp_cgi_" + siteApp.sappInstalldir.sappPrefix.Trim('/', '\\').Replace('/', '_'));
        }
    }
}
