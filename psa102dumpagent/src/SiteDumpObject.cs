/*
 * Extends site dumping for version 10.2. Standard and frame forwarding are rebuilt as Forwarding
 * objects that carry only the target URL, with no IP list. Default certificate ids come from
 * IpDumper. Subdomains get the same four SSL and fp flags that the domain dump adds.
 */
using System.Collections.Generic;
using psa100dumpagent;
using psa102dumpagent.Dumpers;
using psa9dumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa102dumpagent
{
    public class SiteDumpObject : psa101dumpagent.SiteDumpObject
    {
        public SiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, psadumpschema.Domain webspace, psa100dumpagent.SiteAppDumpObject webspaceSiteApps)
            :base(dumpAgent, owner, site, webspace, webspaceSiteApps){}

        /// <summary>
        /// The base method is not called; the result replaces shostingObject entirely.
        /// </summary>
        protected override void dumpShosting()
        {
            Domain.shostingObject = dumpForwarding();
        }
        protected override void dumpFhosting()
        {
            Domain.fhostingObject = dumpForwarding();
        }

        /// <summary>
        /// Unlike the domain version, no properties or IP list are attached here.
        /// </summary>
        private Forwarding dumpForwarding()
        {
            Forwarding forwarding = new Forwarding();
            forwarding.url = getForwardingTarget(Domain);
            return forwarding;
        }

        protected override List<string> getDefaultCertsIds()
        {
            // Collects certificates bound to the IPs of any of this site's services, not only web.
            return new IpDumper(DumpAgent).GetDefaultCertsIds(Domain.id);
        }

        protected override void fillSubdomainGeneralSettings(Phosting phosting, Subdomain subdom, psadumpagent.PSASQLRecordSet rs)
        {
            // The base settings are filled first; each flag then falls back to false through
            // CBoolean.
            base.fillSubdomainGeneralSettings(phosting, subdom, rs);
            subdom.https = new CBoolean(rs["ssl"], false);
            subdom.fp = new CBoolean(rs["fp"], false);
            subdom.fpssl = new CBoolean(rs["fp_ssl"], false);
            subdom.fpauth = new CBoolean(rs["fp_enable"], false);
        }
    }
}
