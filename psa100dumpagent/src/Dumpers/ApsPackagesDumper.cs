/*
 * Builds the APS application package entries of a backup in two ways. dumpApplicationVault reads
 * every row of smb_apsPackages and turns each into an SAppPackage with its flags and, unless the
 * dump is configuration-, database- or mail-only, its archive.
 * addDomainsRequiredSappPackagesToServer instead walks the already dumped domains, collects the
 * packages referenced by installed applications keyed by cache id, and attaches their archives to
 * the server's application vault. Both paths end in dumpApsPackageArchive, which adds the cache
 * id's .app.zip file to content under a name, version and release prefix. Failures are logged as
 * warnings, errors or debug messages rather than thrown.
 */
using System.Collections.Generic;
using System.IO;
using psadumpagent;
using psadumpschema;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psadumpschema.Types;

namespace psa100dumpagent.Dumpers
{
    public class ApsPackagesDumper : Dumper
    {
        /// <summary>
        /// Server whose applicationVault addDomainsRequiredSappPackagesToServer replaces; it is set
        /// once by the constructor.
        /// </summary>
        protected Server m_server;
        /// <summary>
        /// Admin handed to AddFileToContent along with each archive.
        /// </summary>
        protected Admin m_admin;

        public ApsPackagesDumper(Psa9DumpAgent dumpAgent, Server server, Admin admin) : base(dumpAgent) 
        {
            m_admin = admin;
            m_server = server;
        }
        
        public virtual ApplicationVault dumpApplicationVault()
        {
            DumpEnv.addDebug("Dump APS packages");

            // The vault is returned even when the query fails, so callers get an empty vault
            // rather than null.
            ApplicationVault vault = new ApplicationVault();

            try
            {
                using (PSASQLRecordSet rs = Db.query("SELECT * FROM `smb_apsPackages`"))
                {
                    
                    List<SAppPackage> packages = new List<SAppPackage>();
                    
                    while (rs.next())
                    {
                        // The name is read before dumping so the warning can still name the
                        // package if dumpApsPackage throws.
                        string name = rs["name"];

                        // A bad row only loses that package; the loop continues with the next row.
                        try
                        {
                            SAppPackage package = dumpApsPackage(rs);

                            packages.Add(package);                            
                        }
                        catch(System.Exception ex)
                        {
                            DumpEnv.addWarning(string.Format("Unable to dump APS package '{0}'", name), ex.Message);
                        }
                    }

                    // With no packages, the pool stays null instead of holding an empty array.
                    if(packages.Count > 0)
                    {
                        vault.sappPackagesPool = new SAppPackagesPool();
                        vault.sappPackagesPool.sappPackage = packages.ToArray();
                    }      
                }
            }
            catch(System.Exception ex)
            {
                DumpEnv.addWarning("Unable to dump APS packages", ex.Message);
            }

            return vault;
        }

        public void addDomainsRequiredSappPackagesToServer(IList<Domain> dumpedDomains)
        {
            try
            {
                // Keys are cache ids, so a package used by several domains or sites is archived
                // once.
                Dictionary<string, SAppPackage> packagesInDomains = getNeedPackages(dumpedDomains);

                if(packagesInDomains.Count > 0)
                {
                    DumpEnv.addDebug(packagesInDomains.Count + " package will be added in server pool");

                    // This replaces any vault already set on the server.
                    m_server.applicationVault = new ApplicationVault();
                    m_server.applicationVault.sappPackagesPool = new SAppPackagesPool();

                    List<SAppPackage> domainsPackages = new List<SAppPackage>();

                    foreach(string uid in packagesInDomains.Keys)
                    {
                        SAppPackage domainsPackage = packagesInDomains[uid];

                        try
                        {
                            // If the archive cannot be added, the package is left out of the pool
                            // and only a debug message is written.
                            dumpApsPackageArchive(uid, domainsPackage);
                            
                            domainsPackages.Add(domainsPackage);                            
                        }
                        catch(System.Exception ex)
                        {
                            DumpEnv.addDebug(string.Format("Unable to backup APS packages {0}-{1}-{2} used some domains. It will be automaticaly downloaded at restore phase. All application content will be migrated properly.", domainsPackage.sappName, domainsPackage.sappVersion, domainsPackage.sappRelease), ex.ToString());
                        }
                    }

                    m_server.applicationVault.sappPackagesPool.sappPackage = domainsPackages.ToArray();
                }
            }
            catch(System.Exception ex)
            {
                // On failure the server gets no vault at all, and a partly filled one is
                // discarded.
                m_server.applicationVault = null;

                DumpEnv.addDebug("Unable to backup APS packages used by domains. They will be automaticaly downloaded at restore phase. All application content will be migrated properly.", ex.ToString());
            }
        }
      
        private Dictionary<string, SAppPackage> getNeedPackages(IList<Domain> dumpedDomains)
        {
            Dictionary<string, SAppPackage> neededPackages = new Dictionary<string,SAppPackage>();

            foreach(Domain domain in dumpedDomains)
            {
                DumpEnv.addDebug("Getting packages are needed by domain " + domain.name);

                // The domain's own hosting is read first, then each site's hosting, all adding
                // into the same dictionary.
                getNeedPackages(neededPackages, domain.phosting);

                if (domain.phosting != null && domain.phosting.sites != null && domain.phosting.sites.site != null)
                {
                    foreach (Site site in domain.phosting.sites.site)
                        getNeedPackages(neededPackages, site.phosting);
                }
            }

            return neededPackages;
        }

        private void getNeedPackages(Dictionary<string, SAppPackage> neededPackages, Phosting phosting)
        {
            if (phosting == null) 
                return;

            // Applications of the hosting itself and of each of its subdomains are collected.
            getNeedPackages(neededPackages, phosting.applications);

            if(phosting.subdomains != null && phosting.subdomains.subdomain != null)
            {
                foreach (Subdomain subdomain in phosting.subdomains.subdomain)
                    getNeedPackages(neededPackages, subdomain.applications);
            }
        }

        private void getNeedPackages(Dictionary<string, SAppPackage> neededPackages, PhostingApplications applications)
        {           
            if (applications == null || applications.sappInstalled == null)
                return;

            foreach (SappInstalled installedApp in applications.sappInstalled)
            {
                DumpEnv.addDebug(string.Format("Check package cache id {0}", installedApp.cacheId));
                // Apps with a null or empty cache id are skipped, since the id serves as both the
                // dictionary key and the archive file name.
                if (string.IsNullOrEmpty(installedApp.cacheId))
                    continue;

                // The first app seen for a cache id wins; later ones with the same id are not
                // compared.
                if (neededPackages.ContainsKey(installedApp.cacheId))
                    continue;

                SAppPackage package = new SAppPackage();
                package.sappName = installedApp.sappSpec.sappName;
                package.sappVersion = installedApp.sappSpec.sappVersion;
                package.sappRelease = installedApp.sappSpec.sappRelease;

                neededPackages.Add(installedApp.cacheId, package);
            }
        }

        protected virtual SAppPackage dumpApsPackage(PSASQLRecordSet rs)
        {
            SAppPackage package = new SAppPackage();
            package.sappName = rs["name"];
            package.sappVersion = rs["version"];
            package.sappRelease = rs["release"];
            
            // Flags are stored as database text; any value other than "0" sets the empty marker
            // element.
            if(rs["isUploaded"] != "0")
                package.sappUploaded = new EmptyTypeEntity();

            if(rs["isVisible"] != "0")
                package.sappVisible = new EmptyTypeEntity();

            // Archive content is skipped for configuration-only, database-only and mail-only
            // dumps, but the package entry itself is still returned.
            if (! DumpEnv.ConfigurationOnly 
                && ! DumpEnv.OnlyDatabase
                && ! DumpEnv.OnlyMail)
            {
                try
                {
                    dumpApsPackageArchive(rs, package);
                }
                catch (System.Exception ex)
                {                                  
                    // An archive failure is recorded as an error, but the package is still
                    // returned and added to the pool.
                    DumpEnv.addError(string.Format("Unable to backup {0} APS package archive", package.sappName), ex);
                }
            }

            return package;
        }       
        
        protected virtual void dumpApsPackageArchive(PSASQLRecordSet rs, SAppPackage package)
        {
            dumpApsPackageArchive(getPackageUid(rs), package);
        }

        protected virtual void dumpApsPackageArchive(string cacheId, SAppPackage package)
        { 
            // Example: cache id abc gives the file abc.app.zip inside the site-app distribution
            // directory returned for abc.
            m_contentBuilder.AddFileToContent(package, CidType.sappPackageContent, Path.Combine(DumpEnv.GetSiteAppDistrDirectory(cacheId), cacheId + ".app.zip"), m_admin, getApsPackageArchivePrefix(package));
        }

        protected static string getApsPackageArchivePrefix(SAppPackage package)
        {
            // Dots in the version become underscores: name blog, version 2.9.1 and release 3 give
            // blog_2_9_1_3.
            return string.Format("{0}_{1}_{2}", package.sappName, package.sappVersion.Replace('.', '_'), package.sappRelease);
        }

        protected virtual string getPackageUid(PSASQLRecordSet rs)
        {
            // The cacheId column serves as the package uid in the archive path.
            return rs["cacheId"];
        }
    }
}
