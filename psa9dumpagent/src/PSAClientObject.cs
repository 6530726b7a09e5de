/*
 * A client account and its domains: the clients row (id, guid, limits and permissions), the
 * client's domain templates, and each of its domains through the agent. A reseller is dumped as a
 * client first (PSAResellerObject), then its own clients.
 */
using System.Collections.Generic;
using psadumpagent;
using psadumpschema;

namespace psa9dumpagent
{
    /// <summary>
    /// Dumps one client account: it reads the account's clients row by login, registers the
    /// client's path, fills its limits, permissions and domain templates, and then has the agent
    /// dump each listed domain under it.
    /// </summary>
    public class PSAClientObject : PSADumpObject
    {
        /// <summary>
        /// Only the name has to be set before dump(); id, guid, limits and permissions, preferences
        /// and domains are filled in there.
        /// </summary>
        private readonly Client m_client;
        /// <summary>
        /// The domains are dumped in this order, each through the agent with this client as owner.
        /// </summary>
        private readonly string[] m_domainNames;

        public PSAClientObject(Psa9DumpAgent dumpAgent, object owner, Client client, string[] domainNames) : base(dumpAgent, owner)
        {
            m_client = client;
            m_domainNames = domainNames;
        }

        public Client Client { get { return m_client; } }

        public override void dump()
        {
            string limitsId, permId;
            // Client.id must be read here before the later steps, since the domain and client
            // templates are looked up by that id and not by login.
            using (PSASQLRecordSet rs = Db.query("SELECT `id`, `guid`, `limits_id`, `perm_id` FROM `clients` WHERE `login` = '?'", Client.name))
            {
                // A missing row stops the client's dump with a BUException, before its path is
                // registered or any domain is dumped.
                if (!rs.next())
                    throw new BUException(string.Format("Client '{0}' is not found", Client.name));
                Client.id = rs["id"];
                Client.guid = rs["guid"];
                limitsId = rs["limits_id"];
                permId = rs["perm_id"];
            }
            // The path is registered under the owner before any domain is dumped beneath the
            // client.
            DumpAgent.FsCreator.RegistryObjectPath(Client, Owner, "clients", Client.name);
            dumpLimitsAndPermissions(limitsId, permId);
            dumpDomainTemplates();
            dumpSiteBuilderReseller();
            dumpSAppItems();
            dumpClientExtra();
            // A domain that the agent returns as null is left out of Client.domains, so the list
            // holds only the domains actually dumped.
            foreach (string domainName in m_domainNames)
            {
                Domain domain = DumpAgent.dumpDomain(Client, domainName);
                if (domain != null)
                    Client.domains.Add(domain);
            }
        }

        /// <summary>
        /// The ids come from the clients row; an empty one gives an empty array, because getLimits
        /// and getPermissions return early. A client has no decomposition rule or overuse policy,
        /// so both are passed as null.
        /// </summary>
        protected virtual void dumpLimitsAndPermissions(string limitsId, string permId)
        {
            Client.limitsAndPermissions = new LimitsAndPermissions();
            Client.limitsAndPermissions.limit = getLimits(limitsId, null, null);
            Client.limitsAndPermissions.permission = getPermissions(permId);
        }

        protected virtual void dumpDomainTemplates()
        {
            Client.preferences.domainTemplate = DumpAgent.DumpersFactory.TemplateDumper.getDomainTemplates(Client.id);
        }

        /// <summary>
        /// Hook for subclasses that runs after the application items and before the domains; it
        /// does nothing here.
        /// </summary>
        protected virtual void dumpClientExtra()
        {
        }

        /// <summary>The client's Site Builder reseller account; the panel 9 agent dumps none.</summary>
        protected virtual SbReseller dumpSiteBuilderReseller()
        {
            return null;
        }

        /// <summary>The site application items that the client may install; the panel 9 agent dumps none.</summary>
        protected virtual SAppItem[] dumpSAppItems()
        {
            return new SAppItem[0];
        }
    }

    /// <summary>
    /// Dumps a reseller: its account is first dumped as a client under the reseller's name, the
    /// result is carried over to the Reseller object, and then each of its clients is dumped
    /// through the agent.
    /// </summary>
    public class PSAResellerObject : PSAClientObject
    {
        private readonly Reseller m_reseller;
        private readonly string[] m_clientNames;

        /// <summary>
        /// The base gets a new Client with the reseller's name, so the base dump looks up the
        /// clients row by the reseller's login.
        /// </summary>
        public PSAResellerObject(Psa9DumpAgent dumpAgent, object owner, Reseller reseller, string[] clientNames, string[] domainNames)
            : base(dumpAgent, owner, new Client(reseller.name), domainNames)
        {
            m_reseller = reseller;
            m_clientNames = clientNames;
        }

        public Reseller Reseller { get { return m_reseller; } }

        public override void dump()
        {
            // This must run first: it fills the Client that assignClientToReseller reads,
            // including the id that the client templates need.
            base.dump();
            assignClientToReseller();
            // The reseller's own path is registered after the client path that the base dump
            // registered for the same account.
            DumpAgent.FsCreator.RegistryObjectPath(Reseller, Owner, "resellers", Reseller.name);
            dumpClientTemplates();
            // Each client is dumped with the Reseller as owner, after the reseller's path and
            // templates are already in place.
            foreach (string clientName in m_clientNames)
                DumpAgent.dumpClient(clientName, Reseller);
        }

        /// <summary>Gives the reseller what was dumped for its account as a client.</summary>
        protected virtual void assignClientToReseller()
        {
            // These are plain assignments, so the reseller holds the same limits, domains and
            // template objects that the client dump produced.
            Reseller.id = Client.id;
            Reseller.guid = Client.guid;
            Reseller.limitsAndPermissions = Client.limitsAndPermissions;
            Reseller.domains = Client.domains;
            Reseller.preferences.domainTemplate = Client.preferences.domainTemplate;
        }

        protected virtual void dumpClientTemplates()
        {
            // Client.id is the reseller's account id, since assignClientToReseller has just copied
            // it into Reseller.id.
            Reseller.preferences.clientTemplate = DumpAgent.DumpersFactory.TemplateDumper.getClientTemplates(Client.id);
        }
    }
}
