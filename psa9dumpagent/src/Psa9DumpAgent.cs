/*
 * The panel 9 dump agent, base of the 10.x agents: it walks the panel's accounts (server and admin,
 * resellers, clients, domains) through the dump objects that each version's agent creates in its
 * factory methods, and writes the dump's XML file (the schema's MigrationDump) into the dump folder.
 * With selected clients or domains (DumpParams) only those accounts and their domains are dumped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using psadumpagent;
using psadumpschema;
using psa9dumpagent.Checkers;

namespace psa9dumpagent
{
    /// <summary>
    /// Versions override the protected factory methods to plug in their own dump objects, checkers
    /// and content builder, and reuse the account walk in dump().
    /// </summary>
    public class Psa9DumpAgent : PsaDumpagent
    {
        /// <summary>
        /// The full path of this file in FsCreator.DumpDirectory is what dump() returns.
        /// </summary>
        public const string DumpFileName = "dump.xml";

        private Dumpers.DumpersFactory m_dumpersFactory;
        private VHostContentBuilder m_contentBuilder;
        private LimitChecker m_limitChecker;
        private PermissionChecker m_permissionChecker;
        /// <summary>
        /// Every domain that dumpDomain finished without an exception, in dump order. dump() checks
        /// it so that selected domains already dumped are not dumped again, and hands it to
        /// dumpDomainsRequiredSappPackages.
        /// </summary>
        private readonly List<Domain> m_dumpedDomains = new List<Domain>();
        /// <summary>
        /// A new root is created at each dump() call, and dumpReseller, dumpClient and addDomain
        /// append to its lists, so they must run only after dump() has set it.
        /// </summary>
        private MigrationDump m_root;

        public Psa9DumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator) : base(dumpEnv, fsCreator) { }

        public override string getDumpVersion()
        {
            return "9.0";
        }

        public Psa9Structure PsaStructure
        {
            // Throws InvalidCastException if the env holds a structure that is not a
            // Psa9Structure.
            get { return (Psa9Structure)DumpEnv.PsaStructure; }
        }

        public Dumpers.DumpersFactory DumpersFactory
        {
            get
            {
                // The factory is created on first use through the overridable method, so a
                // version's override is picked up, and is reused after that. The other three
                // properties below work the same way.
                if (m_dumpersFactory == null)
                    m_dumpersFactory = getDumpersFactory();
                return m_dumpersFactory;
            }
        }

        public VHostContentBuilder ContentBuilder
        {
            get
            {
                if (m_contentBuilder == null)
                    m_contentBuilder = CreateVHostContentBuilder();
                return m_contentBuilder;
            }
        }

        public LimitChecker LimitChecker
        {
            get
            {
                if (m_limitChecker == null)
                    m_limitChecker = createLimitChecker();
                return m_limitChecker;
            }
        }

        public PermissionChecker PermissionChecker
        {
            get
            {
                if (m_permissionChecker == null)
                    m_permissionChecker = createPermissionChecker();
                return m_permissionChecker;
            }
        }

        #region factory methods of the versions

        protected virtual ServerDumpObject getServerDumpObject(Admin admin, Server server)
        {
            return new ServerDumpObject(this, admin, server);
        }

        protected virtual PSAResellerObject getPSAResellerObject(object owner, Reseller reseller, List<string> clients, List<string> domains)
        {
            // The lists are copied into arrays, so later changes to the caller's lists do not
            // reach the reseller object.
            return new PSAResellerObject(this, owner, reseller, clients.ToArray(), domains.ToArray());
        }

        protected virtual PSAClientObject getPSAClientObject(object owner, Client client, List<string> domains)
        {
            return new PSAClientObject(this, owner, client, domains.ToArray());
        }

        protected virtual PSADomainObject getPSADomainObject(object owner, Domain domain)
        {
            return new PSADomainObject(this, owner, domain);
        }

        public virtual VHostContentBuilder CreateVHostContentBuilder()
        {
            return new VHostContentBuilder(this);
        }

        protected virtual Dumpers.DumpersFactory getDumpersFactory()
        {
            return new Dumpers.DumpersFactory(this);
        }

        protected virtual LimitChecker createLimitChecker()
        {
            return new LimitChecker();
        }

        protected virtual PermissionChecker createPermissionChecker()
        {
            return new PermissionChecker();
        }

        #endregion

        /// <summary>The object a webspace stands under in the dump: its owner (client or reseller), or the dump itself.</summary>
        public virtual object GetDomainParentInSchema(Domain webspace, object owner)
        {
            // dumpDomain sets ParentInSchema to the owner it was given, so the fallback applies
            // only to a Domain built elsewhere or dumped with a null owner.
            return webspace.ParentInSchema ?? owner;
        }

        /// <summary>Mail content is written at once here, so there is nothing to wait for.</summary>
        public virtual void WaitForMailContentSave()
        {
        }

        public override string dump()
        {
            DumpParams p = DumpEnv.Params;
            m_root = new MigrationDump();
            m_root.dumpVersion = getDumpVersion();
            m_root.dumpFormat = getDumpFormat();

            Admin admin = new Admin();
            admin.id = PsaStructure.GetAdminId();
            // With no admin row the name falls back to "admin". The name is then used with
            // GetClients and GetDomains to find only the accounts and domains the admin owns
            // directly.
            admin.Name = admin.id == null ? "admin" : PsaStructure.GetAccountNameFromId(admin.id);
            if (p.DumpWholeServer)
            {
                Server server = new Server();
                ServerDumpObject serverDump = getServerDumpObject(admin, server);
                // The server object fills the admin and server before they are attached to the
                // root.
                serverDump.dump();
                m_root.admin = admin;
                m_root.server = server;
                // Resellers come first, then the admin's own clients, then the admin's own
                // domains. Each call appends to m_root, so the XML lists follow this order.
                foreach (string reseller in PsaStructure.GetResellers())
                    dumpReseller(reseller);
                foreach (string client in PsaStructure.GetClients(admin.Name))
                    dumpClient(client, null);
                foreach (string domain in PsaStructure.GetDomains(admin.Name))
                    addDomain(domain);
                // This runs last, so the list holds every domain that went through dumpDomain
                // during this pass.
                serverDump.dumpDomainsRequiredSappPackages(m_dumpedDomains);
            }
            else
            {
                foreach (string client in p.SelectedClients)
                {
                    // A login counts as a reseller only when its type is exactly "reseller".
                    // GetAccountIdFromName throws BUException for an unknown login, and nothing
                    // here catches it, so dump() stops.
                    if (PsaStructure.GetAccountType(PsaStructure.GetAccountIdFromName(client)) == "reseller")
                        dumpReseller(client);
                    else
                        dumpClient(client, null);
                }
                // A selected client's domains are dumped with it.
                foreach (string domain in p.SelectedDomains)
                    if (!m_dumpedDomains.Exists(d => d.name == domain))
                        addDomain(domain);
            }

            // The file is written only after all accounts are walked, so an account whose error
            // went to onError is simply left out. StreamWriter overwrites an existing file, and
            // disposing it flushes the XML before the path is returned.
            string file = Path.Combine(FsCreator.DumpDirectory, DumpFileName);
            XmlSerializer serializer = new XmlSerializer(typeof(MigrationDump));
            using (StreamWriter writer = new StreamWriter(file))
                serializer.Serialize(writer, m_root);
            return file;
        }

        private void dumpReseller(string login)
        {
            try
            {
                Reseller reseller = new Reseller(login);
                List<string> clients = new List<string>(PsaStructure.GetClients(login));
                List<string> domains = new List<string>(PsaStructure.GetDomains(login));
                getPSAResellerObject(m_root, reseller, clients, domains).dump();
                // The reseller is added only after its dump object finishes, so a reseller that
                // throws never reaches the tree.
                m_root.resellers.Add(reseller);
            }
            catch (Exception ex)
            {
                DumpEnv.onError(string.Format("Unable to backup reseller '{0}'", login), ex);
            }
        }

        /// <summary>Dumps a client with its domains; added to the reseller when one is given, else to the dump.</summary>
        public Client dumpClient(string login, Reseller reseller)
        {
            try
            {
                Client client = new Client(login);
                List<string> domains = new List<string>(PsaStructure.GetDomains(login));
                // The client object's owner is the reseller when one is given, else the root. The
                // cast to object lets ?? combine the two types.
                getPSAClientObject((object)reseller ?? m_root, client, domains).dump();
                if (reseller != null)
                    reseller.clients.Add(client);
                else
                    m_root.clients.Add(client);
                return client;
            }
            catch (Exception ex)
            {
                DumpEnv.onError(string.Format("Unable to backup client '{0}'", login), ex);
                // Null tells the caller the client failed. dump() ignores the result; callers
                // passing a reseller can check it.
                return null;
            }
        }

        private void addDomain(string name)
        {
            // dumpDomain attaches a domain only to m_dumpedDomains. Here the result is added to
            // the root's own domains, and other owners must add the returned domain themselves.
            Domain domain = dumpDomain(m_root, name);
            if (domain != null)
                m_root.domains.Add(domain);
        }

        /// <summary>Dumps one domain (webspace) of the owner; null when it fails (the error is reported).</summary>
        public Domain dumpDomain(object owner, string name)
        {
            try
            {
                // Id, ASCII name and guid are looked up by name. An unknown name throws
                // BUException, which the catch reports, and the domain is skipped.
                Domain domain = new Domain(PsaStructure.GetDomainId(name), name, PsaStructure.GetDomainAscName(name), PsaStructure.GetDomainGuid(name));
                domain.ParentInSchema = owner;
                getPSADomainObject(owner, domain).dump();
                // A domain is recorded only after a successful dump. A failed domain is therefore
                // not in the list, and dump() may try a selected name again.
                m_dumpedDomains.Add(domain);
                return domain;
            }
            catch (Exception ex)
            {
                DumpEnv.onError(string.Format("Unable to backup domain '{0}'", name), ex);
                return null;
            }
        }
    }
}
