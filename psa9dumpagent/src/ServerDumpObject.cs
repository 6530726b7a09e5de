/*
 * The server part of the dump: the admin, the server's IP addresses, preferences, controls
 * visibility and the admin's account templates, from the panel's misc and IP_Addresses tables.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent
{
    /// <summary>
    /// The constructor loads the misc table, and dump() fills the Server that the agent passed in.
    /// Psa9DumpAgent calls dumpDomainsRequiredSappPackages only after every domain is dumped.
    /// </summary>
    public class ServerDumpObject : PSADumpObject
    {
        private readonly Admin m_admin;
        private readonly Server m_server;
        /// <summary>The panel's misc parameters (param, val).</summary>
        protected readonly Dictionary<string, string> serverParams = new Dictionary<string, string>();

        public ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, Server server) : base(dumpAgent, owner)
        {
            m_admin = owner;
            m_server = server;
            // The table is read once, when the object is built. A repeated param keeps the last
            // value read.
            using (PSASQLRecordSet rs = Db.query("SELECT `param`, `val` FROM `misc`"))
            {
                while (rs.next())
                    serverParams[rs["param"]] = rs["val"];
            }
        }

        public Admin Admin { get { return m_admin; } }
        public Server Server { get { return m_server; } }

        public override void dump()
        {
            doServerDump();
        }

        protected virtual void doServerDump()
        {
            // Null arguments mean no id map is collected and no certificate filter is applied, so
            // every address is a candidate.
            Server.properties.systemIp = dumpSystemIp(null, null);
            Server.properties.controlsVisibility = dumpControlsVisibility();
            Server.serverPreferences = dumpServerPreferences();
            dumpAccountTemplates();
            // The application vault is skipped for configuration-only, mail-only and database-only
            // dumps.
            if (!DumpEnv.ConfigurationOnly && !DumpEnv.OnlyMail && !DumpEnv.OnlyDatabase)
                dumpApplicationVault();
        }

        /// <summary>The server's IP addresses; ipIds gets id to address, certIds (when given) limits them to those certificates.</summary>
        protected virtual List<SystemIp> dumpSystemIp(Dictionary<string, string> ipIds, List<string> certIds)
        {
            List<SystemIp> result = new List<SystemIp>();
            // Throws BUException when the panel has no admin account. This is outside the
            // per-address try, so no address is dumped.
            string adminName = PsaStructure.GetAccountNameFromId(PsaStructure.GetAdminId());
            using (PSASQLRecordSet rs = Db.query("SELECT `id`, `ip_address`, `mask`, `iface`, `ssl_certificate_id` FROM `IP_Addresses` ORDER BY `id`"))
            {
                while (rs.next())
                {
                    string ipAddress = rs["ip_address"];
                    // An address whose certificate id is not in certIds is skipped before anything
                    // is recorded, so ipIds holds only the kept addresses.
                    if (certIds != null && !certIds.Contains(rs["ssl_certificate_id"]))
                        continue;
                    try
                    {
                        // Dictionary.Add throws on a repeated id. The catch turns that, a failed
                        // type parse or a bad address into a warning and skips only this address.
                        if (ipIds != null)
                            ipIds.Add(rs["id"], ipAddress);
                        SystemIp ip = new SystemIp();
                        ip.ip = new Ip();
                        // The type comes from the admin's IP pool, with "shared" when there is no
                        // pool row, and is parsed ignoring case.
                        ip.ip.ipType = IpTypeEntity.Parse(PsaStructure.GetAccountIpType(adminName, ipAddress), true);
                        ip.ip.ipAddress = new CIpAddress(ipAddress);
                        ip.ipInterface = rs["iface"];
                        ip.ipNetmask = rs["mask"];
                        result.Add(ip);
                    }
                    catch (Exception ex)
                    {
                        DumpEnv.addWarning(string.Format("Cannot dump server ip '{0}'", ipAddress), ex.Message);
                    }
                }
            }
            return result;
        }

        /// <summary>The certificates of the IP addresses that a domain's hosting uses.</summary>
        protected virtual List<string> getDomainDefaultCertsIds(string id)
        {
            List<string> certs = new List<string>();
            // DISTINCT gives each certificate once. The list has the shape that dumpSystemIp's
            // certIds filter takes.
            using (PSASQLRecordSet rs = Db.query(
                "SELECT DISTINCT ip.`ssl_certificate_id` FROM `DomainServices` ds, `IpAddressesCollections` coll, `IP_Addresses` ip " +
                "WHERE ds.`dom_id` = ? AND ds.`ipCollectionId` = coll.`ipCollectionId` AND coll.`ipAddressId` = ip.`id`", id))
            {
                while (rs.next())
                    certs.Add(rs[0]);
            }
            return certs;
        }

        protected virtual ControlsVisibility dumpControlsVisibility()
        {
            return new ControlsVisibility();
        }

        protected virtual ServerPreferences dumpServerPreferences()
        {
            return new ServerPreferences();
        }

        protected virtual List<string> getSupportedAspNetComponents()
        {
            return new List<string> { "asp_dot_net" };
        }

        protected virtual void dumpAccountTemplates()
        {
            Server.accountTemplates = new AccountTemplates();
            // Both template lists are read for the admin id through the agent's shared
            // DumpersFactory.
            Server.accountTemplates.domainTemplate = DumpAgent.DumpersFactory.TemplateDumper.getDomainTemplates(Admin.id);
            Server.accountTemplates.clientTemplate = DumpAgent.DumpersFactory.TemplateDumper.getClientTemplates(Admin.id);
        }

        /// <summary>The panel 9 server has no application vault to dump.</summary>
        protected virtual void dumpApplicationVault()
        {
        }

        /// <summary>Adds to the server the site application packages that the dumped domains use; panel 9 has none.</summary>
        public virtual void dumpDomainsRequiredSappPackages(IList<Domain> dumpedDomains)
        {
        }
    }
}
