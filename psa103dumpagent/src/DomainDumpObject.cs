/*
 * Domain dump object for this agent level; its only change is to give a domain the 10.3
 * SiteAppDumpObject, built from the base class's agent and Domain.
 */
using psa9dumpagent;
using psadumpschema;
using psa100dumpagent;
using psa102dumpagent;

namespace psa103dumpagent
{
	public class DomainDumpObject : psa102dumpagent.PSADomainObject
	{
		public DomainDumpObject(Psa9DumpAgent dumpAgent, object owner, psadumpschema.Domain domain) : base(dumpAgent, owner, domain)
		{
		}

		public DomainDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace) : base(dumpAgent, owner, site, webspace)
		{
		}

		protected override psa9dumpagent.SiteAppDumpObject createSiteAppDumpObject()
		{
			return new SiteAppDumpObject(base.DumpAgent, base.Domain);
		}
	}
}
