/*
 * Adds version 10.2 dumping on top of Psa101DumpAgent. It reports its dump version as "10.2" and
 * overrides three factory methods so that servers, domains and sites are dumped by the
 * psa102dumpagent object types. Those types add per-service IP lists and default certificate
 * lookups. The constructor and all other behaviour come unchanged from the base agent.
 */
using psadumpagent;
using System;
using psa9dumpagent;
using psa100dumpagent;
using psa101dumpagent;
using psadumpschema;

namespace psa102dumpagent
{
    public class Psa102DumpAgent : Psa101DumpAgent
    {
        public Psa102DumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator)
            : base(dumpEnv, fsCreator)
        {
        }

        public override string getDumpVersion()
        {
            return "10.2";
        }
        /// <summary>
        /// The returned server object looks up a domain's default certificates through web-type
        /// services only.
        /// </summary>
        protected override psa9dumpagent.ServerDumpObject getServerDumpObject(Admin admin, Server server)
        {
            return new psa102dumpagent.ServerDumpObject(this, admin, server);
        }
        protected override psa9dumpagent.PSADomainObject getPSADomainObject(Object owner, psadumpschema.Domain domain)
        {
            return new psa102dumpagent.PSADomainObject(this, owner, domain);
        }
        /// <summary>
        /// The new site object gets the dumpAgent argument as its agent, not this agent.
        /// </summary>
        public override psa100dumpagent.SiteDumpObject CreateSiteDumpObject(Psa9DumpAgent dumpAgent, Object owner, Site site, psadumpschema.Domain webspace, psa100dumpagent.SiteAppDumpObject webspaceSiteApps)
        {
            return new psa102dumpagent.SiteDumpObject(dumpAgent, owner, site, webspace, webspaceSiteApps);
        }
    }
}
