/*
 * Extends domain dumping with per-service IP address lists read through IpDumper. Mail, mailing
 * list and Java hosting dumps first take the base result and then attach the IPs of the matching
 * service type. Mailing list and Java hosting also move their status into their properties.
 * Standard and frame forwarding are rebuilt from scratch as Forwarding objects, and physical
 * hosting gets an IP list after the base dump runs. Default certificates, the domain-level IP list
 * and extra subdomain flags also replace or extend the base behaviour.
 */
using System.Collections.Generic;
using psa101dumpagent;
using psa102dumpagent.Dumpers;
using psa9dumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa102dumpagent
{
    public class PSADomainObject : psa101dumpagent.PSADomainObject
    {
        public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, psadumpschema.Domain domain) : base(dumpAgent, owner, domain) {}
        public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Site site, psadumpschema.Domain webspace) : base(dumpAgent, owner, site, webspace) {}

        protected override Mailsystem dumpMailSystem()
        {
            Mailsystem ems = base.dumpMailSystem();

            // A null base result means there is no mail system to dump, so null is returned
            // unchanged.
            if (ems != null)
            {
                // Properties are created only when missing, so values the base dump already set
                // are kept and only ip is overwritten.
                if (ems.properties == null)
                {
                    ems.properties = new MailsystemProperties();
                }
                ems.properties.ip = new IpDumper(DumpAgent).DumpServiceIps(Domain, ServiceType.mail);
            }
            return ems;
        }
        protected override MailLists dumpMailLists()
        {
            MailLists mls = base.dumpMailLists();
            if (mls != null)
            {
                if (mls.properties == null)
                {
                    mls.properties = new DomainServiceProperties();
                }
                mls.properties.ip = new IpDumper(DumpAgent).DumpServiceIps(Domain, ServiceType.maillist);
                // Status moves into properties and is cleared on the outer object, so it is
                // written only once, inside properties.
                mls.properties.status = mls.status;
                mls.status = null;
            }
            return mls;
        }
        protected override Tomcat dumpTomCat()
        {
            Tomcat tom = base.dumpTomCat();
            if (tom != null)
            {
                if (tom.properties == null)
                {
                    tom.properties = new DomainServiceProperties();
                }
                tom.properties.ip = new IpDumper(DumpAgent).DumpServiceIps(Domain, ServiceType.tomcat);
                tom.properties.status = tom.status;
                tom.status = null;
            }
            return tom;
        }
        /// <summary>
        /// The base method is not called; the whole shosting object is replaced by a freshly built
        /// Forwarding object.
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
        /// Builds the object shared by standard and frame forwarding: the target URL from
        /// getForwardingTarget plus the IPs of the domain's forwarding service.
        /// </summary>
        private Forwarding dumpForwarding()
        {
            Forwarding forwarding = new Forwarding();
            forwarding.url = getForwardingTarget(Domain);
            forwarding.properties = new Forwarding.Properties();
            forwarding.properties.ip = new IpDumper(DumpAgent).DumpServiceIps(Domain, ServiceType.forwarding);
            return forwarding;
        }
        protected override void dumpPhosting()
        {
            base.dumpPhosting();
            // Relies on base.dumpPhosting having filled phosting. The cast throws
            // InvalidCastException if Domain is not a psadumpschema.Domain, and a null phosting
            // throws NullReferenceException below.
            DomainPhosting domPhosting = ((psadumpschema.Domain)Domain).phosting;

            if (domPhosting.properties == null)
            {
                domPhosting.properties = new PhostingProperties();
            }
            domPhosting.properties.ip = new IpDumper(DumpAgent).DumpServiceIps(Domain, ServiceType.web);
        }
        protected override List<string> getDefaultCertsIds()
        {
            return new IpDumper(DumpAgent).GetDefaultCertsIds(Domain.id);
        }
        /// <summary>
        /// Replaces any existing ip list with one entry per address that PsaStructure reports for
        /// the domain name. Domain.properties must already exist.
        /// </summary>
        protected override void dumpDomainIpAddresses()
        {
            Domain.properties.ip = new List<psadumpschema.Ip>();

            IList<string> domainIps = PsaStructure.GetDomainIps(Domain.name);
            foreach (string domainIp in domainIps)
            {
                Domain.properties.ip.Add(dumpDomainIp(domainIp));
            }
        }
        protected override void fillSubdomainGeneralSettings(Phosting phosting, Subdomain subdom, psadumpagent.PSASQLRecordSet rs)
        {
            base.fillSubdomainGeneralSettings(phosting, subdom, rs);
            // Each flag is read from its column with false as the fallback value, on top of
            // whatever the base method filled.
            subdom.https = new CBoolean(rs["ssl"],false);
            subdom.fp = new CBoolean(rs["fp"], false);
            subdom.fpssl = new CBoolean(rs["fp_ssl"], false);
            subdom.fpauth = new CBoolean(rs["fp_enable"], false);
        }
    }
}
