/*
 * Chooses how a site's vhost directory enters a dump: deferred mode registers it as remote
 * content; otherwise it is referenced from a recorded vhost entry, trying the webspace before the
 * domain name, and it is added as ordinary content only when neither entry covers it.
 */
using System;
using psadumpschema;
using psadumpschema.Types;
using psadumpagent;

namespace psa100dumpagent
{
    public class VHostContentBuilder : psa9dumpagent.VHostContentBuilder
    {
        public VHostContentBuilder(PsaDumpagent dumpAgent) : base(dumpAgent) { }

        /// <summary>
        /// Throws InvalidCastException unless the structure is a Psa100Structure.
        /// </summary>
        Psa100Structure psaStructure { get { return (Psa100Structure)m_dumpEnv.PsaStructure; } }

        public override void AddDomainVhostDir(psadumpschema.Site domain, object Object, CidType cidType, string directoryToBackup, object Owner, string filePrefix)
        {
            if (m_dumpEnv.Params.m_deferredContentMode)
            {
                base.AddDirectoryToContentRemote(Object, cidType, directoryToBackup, null, null);
                return;
            }
            String webspace = psaStructure.GetSiteWebspace(domain.name);
            // The domain's own vhost is tried only when there is no webspace or its entry does not
            // cover the directory.
            if (!string.IsNullOrEmpty(webspace) && tryAddDomainVhostDir(webspace, Object, cidType, directoryToBackup, Owner, filePrefix))
            {
                return;
            }
            if (!tryAddDomainVhostDir(domain.name, Object, cidType, directoryToBackup, Owner, filePrefix))
            {
                base.AddDirectoryToContent(Object, cidType, directoryToBackup, Owner, filePrefix);
            }
        }        

        private bool tryAddDomainVhostDir(string vhostName, object Object, CidType cidType, string directoryToBackup, object Owner, string filePrefix)
        {
            if (s_domainVhost.ContainsKey(vhostName))
            {
                DomainContent domainHost = s_domainVhost[vhostName];
                // The directory must start with the root path because the remainder becomes the
                // reference's relative path.
                if (domainHost.domainVhost != null && domainHost.RootPath != null && directoryToBackup.StartsWith(domainHost.RootPath))
                {
                    m_dumpEnv.addDebug(string.Format("Add reffed Cid '{0}'", cidType), directoryToBackup);
                    // For example, root "/v/site" and directory "/v/site/httpdocs" give
                    // "/httpdocs".
                    string vhostCid = domainHost.domainVhost.GetRefCid(cidType, directoryToBackup.Substring(domainHost.RootPath.Length));
                    AddCidToObjectContent(Object, vhostCid);
                    return true;
                }
            }
            return false;
        }

    }
}
