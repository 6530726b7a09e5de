/*
 * Overrides how the structure learns which domains have physical hosting or forwarding. Each
 * override runs a query that joins domains to the hosting or forwarding table. For every returned
 * display name, it marks the domain data as hosted and stores the IPs of its web or forwarding service.
 */
using System;
using psa100dumpagent;
using psa102dumpagent.Dumpers;
using psa9dumpagent;
using psadumpschema.Types;
using psadumpagent;

namespace psa102dumpagent
{
    public class Psa102Structure : Psa100Structure
    {
        /// <summary>
        /// Kept because IpDumper needs the agent, while the base constructor receives only DumpEnv.
        /// </summary>
        private readonly Psa102DumpAgent m_dumpAgent;
        public Psa102Structure(Psa102DumpAgent dumpAgent) : base(dumpAgent.DumpEnv)
        {
            m_dumpAgent = dumpAgent;
        }
        protected override void fillPhysicalHostingInfo()
        {
            fillDataFromHostingQuery("select d.`displayName`" +
            "FROM domains d, hosting h " +
            "WHERE h.`dom_id` = d.`id`", ServiceType.web);
        }
        protected override void fillForwardingInfo()
        {
            fillDataFromHostingQuery("select d.`displayName`" +
            "FROM domains d, forwarding f " +
            "WHERE f.`dom_id` = d.`id`", ServiceType.forwarding);
        }

        /// <summary>
        /// rs[0] is the display name used to find the DomainData. Both physical hosting and
        /// forwarding rows set hasHosting to true. A domain returned twice has its ips overwritten
        /// by the later row.
        /// </summary>
        private void fillDataFromHostingQuery(String query, ServiceType serviceType)
        {
            using (PSASQLRecordSet rs = Env.db.query(query))
            {
                while (rs.next())
                {
                    Psa9Structure.DomainData domData = getDomainData(rs[0]);
                    domData.hasHosting = true;
                    domData.ips = new IpDumper(m_dumpAgent).GetServiceIps(domData.id, serviceType);
                }
            }
        }
    }
}
