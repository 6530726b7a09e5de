/*
 * Supplies the version 10 dumpers. It overrides the psa9 factory's creation methods to return the
 * local TemplateDumper, OverusePolicyDumper and MailDumper, and adds lazily created APS package
 * and subscription dumpers. Each lazy dumper is built by an overridable create method on first
 * access and reused after that.
 */
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psadumpagent;
using psadumpschema;

namespace psa100dumpagent.Dumpers
{
    public class DumpersFactory : psa9dumpagent.Dumpers.DumpersFactory
    {
        public DumpersFactory(Psa9DumpAgent dumpAgent) : base(dumpAgent) { }

        protected override psa9dumpagent.Dumpers.TemplateDumper createTemplateDumper()
        {
            return new TemplateDumper(m_dumpAgent);
        }

        private ApsPackagesDumper m_apsPackagesDumper;
        /// <summary>
        /// The server and admin only matter on the first call; later calls return the cached dumper
        /// whatever arguments are passed.
        /// </summary>
        public ApsPackagesDumper ApsPackagesDumper(Server server, Admin admin)
        {
            if (m_apsPackagesDumper == null)
            {
                m_apsPackagesDumper = createApsPackagesDumper(server, admin);
            }
            return m_apsPackagesDumper;
        }

        protected virtual ApsPackagesDumper createApsPackagesDumper(Server server, Admin admin)
        {
            return new ApsPackagesDumper(m_dumpAgent, server, admin);
        }

        protected override psa9dumpagent.Dumpers.OverusePolicyDumper createOverusePolicyDumper()
        {
            return new OverusePolicyDumper(m_dumpAgent);
        }

        private SubscriptionDumper m_subscriptionDumper;
        public SubscriptionDumper SubscriptionDumper
        {
            get
            {
                if (m_subscriptionDumper == null)
                {
                    m_subscriptionDumper = createSubscriptionDumper();
                }
                return m_subscriptionDumper;
            }
        }

        protected virtual SubscriptionDumper createSubscriptionDumper()
        {
            return new SubscriptionDumper(m_dumpAgent);
        }

        /// <summary>
        /// Unlike the cached dumpers, a new mail dumper is created for every site.
        /// </summary>
        public override psa9dumpagent.Dumpers.MailDumper CreateMailDumper(Site domain)
        {
            return new MailDumper(m_dumpAgent, domain); 
        }
    }
}
