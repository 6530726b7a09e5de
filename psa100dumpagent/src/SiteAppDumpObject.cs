/*
 * Collects the APS application instances installed on one site and turns them into site-app dump
 * entries, together with the databases and content linked to them. dump() first asks the database
 * whether any instance exists. It then runs the panel CLI and parses each returned sapp-installed
 * XML element into a SappInstalled. The results are stored per virtual host name in
 * m_apsInstances. The later calls dumpDomainSiteApp, dumpSubdomianSiteApp and GetDatabaseIds only
 * read that map, so they must run after dump() or they find nothing. Parsing errors are logged as
 * warnings instead of stopping the dump.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Security.Cryptography;
using psadumpschema;
using psa9dumpagent;
using psadumpschema.Types;
using psadumpagent;

namespace psa100dumpagent
{
    public class SiteAppDumpObject : psa9dumpagent.SiteAppDumpObject
    {
        /// <summary>
        /// Maps a vhost name (the domain name, or "sub.domain" for subdomains) to the instances
        /// parsed for it. It is filled only by dump() and read by GetDatabaseIds and dumpSiteApps.
        /// The same SappInstalled objects are later given their database array in place.
        /// </summary>
        private Dictionary<string, List<SappInstalled>> m_apsInstances = new Dictionary<string, List<SappInstalled>>();

        /// <summary>
        /// Exposes the base structure as Psa100Structure; the cast throws InvalidCastException if
        /// the base holds any other structure type.
        /// </summary>
        public new Psa100Structure PsaStructure
        {
            get { return (Psa100Structure)base.PsaStructure; }
        }


        public SiteAppDumpObject(Psa9DumpAgent dumpAgent, Site domain)
            : base(dumpAgent, domain)
        { }

        /// <summary>
        /// Nothing is stored when the count queries report no instances, which avoids running the
        /// CLI at all.
        /// </summary>
        public override void dump()
        {
            try
            {
                if (!needToGetApsInfo())
                {
                    return;
                }

                // The raw CLI output is logged in full before parsing, so a parse failure can be
                // matched against the exact XML received.
                string outputString = getApsInstancesDescription();
                DumpEnv.addDebug(outputString);

                using (StringReader outputReader = new StringReader(outputString))
                {
                    using (XmlReader reader = XmlReader.Create(outputReader))
                    {
                        while (reader.Read())
                        {
                            // This inner try covers a single element, so one malformed instance is
                            // logged and skipped while the reader moves on to the next one.
                            try
                            {
                                if (reader.NodeType == XmlNodeType.Element && reader.Name == "sapp-installed")
                                {
                                    // ReadSubtree wraps just the current element, so the new
                                    // document's root contains sapp-installed as its child; that
                                    // is why every XPath here and in parseApplicationInstanceInfo
                                    // starts with "sapp-installed/".
                                    XPathDocument doc = new XPathDocument(reader.ReadSubtree());
                                    XPathNavigator sappInstalledNavigator = doc.CreateNavigator();
                                    SappInstalled sappInstalled = parseApplicationInstanceInfo(sappInstalledNavigator);

                                    // A missing vhost/name makes SelectSingleNode return null, and
                                    // ToString then throws; the inner catch drops that instance.
                                    string vhostName = sappInstalledNavigator.SelectSingleNode("sapp-installed/vhost/name").ToString();
                                    // Instances are grouped by host, so two apps on the same vhost
                                    // end up in one list in document order.
                                    if (!m_apsInstances.ContainsKey(vhostName))
                                    {
                                        m_apsInstances.Add(vhostName, new List<SappInstalled>());
                                    }
                                    m_apsInstances[vhostName].Add(sappInstalled);
                                }
                            }
                            catch (Exception ex)
                            {
                                DumpEnv.addWarning("Unable to dump site applications on " + Domain.name, ex.Message);
                                DumpEnv.addDebug("Unable to dump site applications on " + Domain.name, ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning("Unable to dump site applications on " + Domain.name, ex.Message);
                DumpEnv.addDebug("Unable to dump site applications on " + Domain.name, ex.ToString());
            }
        }

        /// <summary>
        /// Returns true as soon as any query yields a positive count; false when every query
        /// returns no row, zero, or text that int.TryParse rejects (count stays 0).
        /// </summary>
        private bool needToGetApsInfo()
        {
            Dictionary<string, List<string>> query;

            // In configuration-only mode, only instances that own databases of this domain matter,
            // so a narrower database-linked count replaces the context counts.
            if (DumpEnv.Params.ConfigurationOnly)
            {
                query = getSqlSelectForSiteAppsWithDatabases();
            }
            else
            {
                query = getSqlSelectForSiteApps();
            }

            foreach (string sqlrequest in query.Keys)
            {
                // Each dictionary key is the SQL text and its value lists the positional
                // parameters, one per "?" in order.
                using (PSASQLRecordSet rs = Db.query(sqlrequest, query[sqlrequest].ToArray()))
                {
                    if (rs.next())
                    {
                        int count = 0;
                        int.TryParse(rs[0], out count);
                        if (count > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Two counts: APS contexts bound to the domain itself or to its webspace, and contexts
        /// bound to subdomains whose parent is the domain or its webspace. Domain.id is passed
        /// twice per query to fill both placeholders in the OR.
        /// </summary>
        protected virtual Dictionary<string, List<string>> getSqlSelectForSiteApps()
        {
            return new Dictionary<string, List<string>>{
                {@"SELECT COUNT(*) FROM smb_apsContexts 
                                INNER JOIN domains ON (smb_apsContexts.requirementContextId = domains.id OR 
                                                        smb_apsContexts.requirementContextId = domains.webspace_id)
                                WHERE (requirementContextClass = 'CommonPanel_Aps_Context_Zalnotor_Hosting' OR
                                         requirementContextClass = 'CommonPanel_Aps_Context_Zalnotor_Domain') AND 
                                (domains.id = ? OR domains.webspace_id = ?)", new List<string>{Domain.id, Domain.id}},
                {@"SELECT COUNT(*) FROM smb_apsContexts 
                                INNER JOIN subdomains ON smb_apsContexts.requirementContextId = subdomains.id
                                INNER JOIN domains ON (subdomains.dom_id = domains.id OR 
                                                        subdomains.dom_id = domains.webspace_id)
                                WHERE requirementContextClass = 'CommonPanel_Aps_Context_Zalnotor_Subdomain' 
                                AND (domains.id = ? OR domains.webspace_id = ?)", new List<string>{Domain.id, Domain.id}}};
        }

        /// <summary>
        /// Counts this domain's databases that an APS resource of the given database class points
        /// to through its ZalnotorId parameter value.
        /// </summary>
        protected virtual Dictionary<string, List<string>> getSqlSelectForSiteAppsWithDatabases()
        {
            return new Dictionary<string, List<string>>{
                {@"SELECT COUNT(*) 
                                FROM data_bases 
                                INNER JOIN smb_apsResourceParameters 
                                        ON smb_apsResourceParameters.value = data_bases.`id` AND smb_apsResourceParameters.name = 'ZalnotorId'
                                INNER JOIN smb_apsResources ON smb_apsResourceParameters.resourceId = smb_apsResources.`id` AND smb_apsResources.`class` = 'CommonPanel_Aps_Resource_Zalnotor_Database'
                                WHERE data_bases.dom_id = ?", new List<string>{Domain.id}}};
        }

        /// <summary>
        /// Builds one SappInstalled from a sapp-installed subtree. Required nodes
        /// (sapp-spec/sapp-name, sapp-installdir/sapp-prefix, the entry point's label, description,
        /// hidden, http and permission, and each param's and setting's name and value) are
        /// dereferenced without null checks. A missing one throws and dump() skips the whole
        /// instance. cache-id, version, release, icon and sapp-ssl are optional.
        /// </summary>
        protected virtual SappInstalled parseApplicationInstanceInfo(XPathNavigator sappInstalledNavigator)
        {
            var sappInstalled = new psadumpschema.SappInstalled();

            sappInstalled.sappSpec = new SappSpec();

            XPathNavigator cacheIdNavigator = sappInstalledNavigator.SelectSingleNode("sapp-installed/cache-id");
            if (cacheIdNavigator != null)
            {
                sappInstalled.cacheId = cacheIdNavigator.ToString();
            }

            XPathNavigator sappSpecNavigator = sappInstalledNavigator.SelectSingleNode("sapp-installed/sapp-spec");
            sappInstalled.sappSpec.sappName = sappSpecNavigator.SelectSingleNode("sapp-name").ToString();
            XPathNavigator sappVersionNavigator = sappSpecNavigator.SelectSingleNode("sapp-version");
            if (sappVersionNavigator != null)
            {
                sappInstalled.sappSpec.sappVersion = sappVersionNavigator.ToString();
            }
            XPathNavigator sappReleaseNavigator = sappSpecNavigator.SelectSingleNode("sapp-release");
            if (sappReleaseNavigator != null)
            {
                sappInstalled.sappSpec.sappRelease = sappReleaseNavigator.ToString();
            }

            var sappParams = new List<SappParam>();
            foreach (XPathNavigator sappParamNavigator in sappInstalledNavigator.Select("sapp-installed/sapp-param"))
            {
                var param = new SappParam();
                // Parameter names and values are copied as text unchanged and only tagged as
                // base64; no encoding or decoding happens here.
                param.sappParamName = new EncodingElementEntity(sappParamNavigator.SelectSingleNode("sapp-param-name").ToString());
                param.sappParamName.encoding = psadumpschema.Types.Encoding.VALUE_BASE64;
                param.sappParamValue = new EncodingElementEntity(sappParamNavigator.SelectSingleNode("sapp-param-value").ToString());
                param.sappParamValue.encoding = psadumpschema.Types.Encoding.VALUE_BASE64;

                sappParams.Add(param);
            }
            sappInstalled.sappParam = sappParams.ToArray();

            sappInstalled.databaseIds = new List<string>();
            foreach (XPathNavigator sappDatabaseIdNavigator in sappInstalledNavigator.Select("sapp-installed/database"))
            {
                // Each database child contributes its "id" attribute; these ids are later resolved
                // by dumpSiteApps and returned by GetDatabaseIds.
                sappInstalled.databaseIds.Add(sappDatabaseIdNavigator.GetAttribute("id", sappDatabaseIdNavigator.GetNamespace(string.Empty)));
            }

            sappInstalled.sappInstalldir = new SappInstalldir();
            sappInstalled.sappInstalldir.sappPrefix = sappInstalledNavigator.SelectSingleNode("sapp-installed/sapp-installdir/sapp-prefix").ToString();
            // sapp-ssl is a presence flag: an empty marker object is set only when the element
            // exists, and its content is ignored.
            if (sappInstalledNavigator.SelectSingleNode("sapp-installed/sapp-installdir/sapp-ssl") != null)
            {
                sappInstalled.sappInstalldir.sappSsl = new EmptyTypeEntity();
            }

            var sappEntryPoints = new List<SappEntryPoint>();
            foreach (XPathNavigator sappEntryPointNavigator in sappInstalledNavigator.Select("sapp-installed/sapp-entry-point"))
            {
                var entryPoint = new SappEntryPoint();

                entryPoint.label = sappEntryPointNavigator.SelectSingleNode("label").ToString();
                entryPoint.description = sappEntryPointNavigator.SelectSingleNode("description").ToString();
                // hidden and http go to CBoolean as raw element text, so their accepted spellings
                // are whatever CBoolean parses.
                entryPoint.hidden = new CBoolean(sappEntryPointNavigator.SelectSingleNode("hidden").ToString());
                entryPoint.http = new CBoolean(sappEntryPointNavigator.SelectSingleNode("http").ToString());
                XPathNavigator iconNavigator = sappEntryPointNavigator.SelectSingleNode("icon");
                if (iconNavigator != null)
                {
                    entryPoint.icon = iconNavigator.ToString();
                }

                entryPoint.limitsAndPermissions = new SappLimitsAndPermissions();
                entryPoint.limitsAndPermissions.permission = new SappPermission();
                XPathNavigator permissionsNavigator = sappEntryPointNavigator.SelectSingleNode("limits-and-permissions/permission");
                // The permission's name and class attributes are read with the namespace in scope
                // on that element, then stored as code and class.
                string ns = permissionsNavigator.GetNamespace(string.Empty);
                entryPoint.limitsAndPermissions.permission.permissionCode = permissionsNavigator.GetAttribute("name", ns);
                entryPoint.limitsAndPermissions.permission.permissionClass = permissionsNavigator.GetAttribute("class", ns);

                sappEntryPoints.Add(entryPoint);
            }
            sappInstalled.entryPoint = sappEntryPoints.ToArray();

            var settings = new SAppPackageSettings();
            settings.setting = new List<SAppPackageSetting>();
            // Each setting keeps exactly one value taken from its single value child, although the
            // model holds a list.
            foreach (XPathNavigator settingNavigator in sappInstalledNavigator.Select("sapp-installed/sapp-settings/setting"))
            {
                SAppPackageSetting setting = new SAppPackageSetting();
                setting.name = settingNavigator.SelectSingleNode("name").ToString();
                setting.value = new List<string>();
                setting.value.Add(settingNavigator.SelectSingleNode("value").ToString());
                settings.setting.Add(setting);
            }
            sappInstalled.settings = settings;
            
            return sappInstalled;
        }

        /// <summary>
        /// Runs the "aps" CLI with --get-web-space-instances for this domain's id and returns its
        /// standard output, which dump() parses as XML.
        /// </summary>
        protected virtual string getApsInstancesDescription()
        {
            return DumpEnv.execApiCli("aps", new Dictionary<string,string>{
                {"--get-web-space-instances", Domain.id}}).OutputString;
        }

        /// <summary>
        /// Flattens the database ids of every parsed instance across all vhosts; duplicates are
        /// kept and the result is empty if dump() has not stored anything.
        /// </summary>
        public override string[] GetDatabaseIds()
        {
            List<string> ids = new List<string>();
            foreach (List<SappInstalled> appInstalledList in m_apsInstances.Values)
            {
                foreach(SappInstalled sappInstalled in appInstalledList)
                {
                    ids.AddRange(sappInstalled.databaseIds);
                }
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Returns an empty array, so this object reports no custom buttons.
        /// </summary>
        public override string[] GetCustomButtonIds()
        {
            return new string[0];
        }

        /// <summary>
        /// For a Site owner the path is the domain's cgi-bin directory joined with the install
        /// prefix. For example, prefix "blog" gives ".../cgi-bin/blog", and an empty prefix gives
        /// the cgi-bin directory itself. Other owners fall back to the base logic.
        /// </summary>
        protected override string getSiteAppCgiBinDirectory(object owner, SappInstalled siteApp, string vhostDir)
        {
            Site site = owner as Site;
            if (site != null)
            {
                return Path.Combine(DumpEnv.GetDomainCgiBinDir(site.name), siteApp.sappInstalldir.sappPrefix);
            }
            return base.getSiteAppCgiBinDirectory(owner, siteApp, vhostDir);
        }

        public override SappInstalled[] dumpDomainSiteApp(Phosting phosting, Site domain)
        {
            // The domain's own phosting is preferred as content owner and the passed one is used
            // only when it is null. The lookup key is the plain domain name.
            return dumpSiteApps(((psadumpschema.Domain)Domain).phosting ?? phosting, domain.guid, domain.name, DumpEnv.getDomainRootDir(domain.name)).ToArray();
        }

        public override SappInstalled[] dumpSubdomianSiteApp(Subdomain subdomain, string vhostPath)
        {
            // The key is "subdomain.domain": for example, subdomain "blog" of "example.com" is
            // looked up as "blog.example.com", matching the vhost name parsed from the CLI. The
            // parent Domain owns the content.
            return dumpSiteApps(Domain, subdomain.guid, String.Format("{0}.{1}", subdomain.name, Domain.name), vhostPath).ToArray();
        }

        /// <summary>
        /// Returns the stored instances for one vhost, each with its databases dumped and, unless
        /// dumping for conflicts, its files. If an exception occurs partway, it is logged and the
        /// instances finished before it are still returned.
        /// </summary>
        private List<SappInstalled> dumpSiteApps(object owner, string ownerGuid, string vhostName, string vhostDir)
        {
            List<SappInstalled> sappInstalledList = new List<SappInstalled>();
            try
            {
                DumpEnv.addDebug("Dumping site-apps for " + vhostName);
                if (!m_apsInstances.ContainsKey(vhostName))
                {
                    return sappInstalledList;
                }
                DumpEnv.addDebug(m_apsInstances[vhostName].Count.ToString() + " siteapps found");
                foreach (SappInstalled sappInstalled in m_apsInstances[vhostName])
                {
                    List<Database> sappDatabases = new List<Database>();
                    // A database whose dump returns null is left out, so the database array can be
                    // shorter than databaseIds.
                    foreach (string dbId in sappInstalled.databaseIds)
                    {
                        Database dump = dumpApplicationDatabase(owner, ownerGuid, dbId, sappInstalled);
                        if (dump != null)
                        {
                            sappDatabases.Add(dump);
                        }
                    }
                    sappInstalled.database = sappDatabases.ToArray();

                    // Conflict-detection dumps need only the description, so content files are not
                    // collected in that mode.
                    if (!DumpEnv.Params.ForConflicts)
                    {
                        dumpSiteAppContent(owner, sappInstalled, vhostDir);
                    }

                    sappInstalledList.Add(sappInstalled);
                }
            }
            catch (Exception ex)
            {
                DumpEnv.addDebug("Unable to dump site application at " + vhostName, ex.ToString());
                DumpEnv.addWarning("Unable to dump site application at " + vhostName, ex.Message);
            }
            return sappInstalledList;
        }

        /// <summary>
        /// Override point for how one application database is dumped; the default delegates to the
        /// shared doDumpDatabase.
        /// </summary>
        protected virtual Database dumpApplicationDatabase(object contentOwner, string ownerGuid, string dbId, SappInstalled siteApp)
        {
            return doDumpDatabase(contentOwner, ownerGuid, dbId);
        }
    }
}
