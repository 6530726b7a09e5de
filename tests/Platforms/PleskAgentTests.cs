/*
 * Tests the 10.3 panel agent's quick info and IP map over rows inserted into the psa database.
 * Each test instance gets its own PanelSetup, which is disposed after the test. Helpers add an
 * address, a client whose pool is that address, and a domain; sources() collects the source
 * addresses listed under shared or exclusive in the map XML.
 */
using System;
using System.Linq;
using System.Xml;
using ForeignMigratorCore;
using PleskAgent;
using PleskBackup;
using Xunit;

namespace Tests.Platforms
{
    // The panel agent's quick info and IP map, read from the test's own rows in MariaDB (panel 10.3:
    // domain IPs come through the web service's IP collection).
    public class PleskAgentTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets fresh registry values, install
        /// folder and connection.
        /// </summary>
        private readonly PanelSetup m_panel = new PanelSetup("10.3.1");
        private readonly string m_tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose()
        {
            m_panel.Dispose();
        }

        private static IAgent newAgent()
        {
            return new PleskAgentImpl<PsaInfo<psadumpagent.DumpEnv>, Plesk103Agent>();
        }

        private object addIp(string address, string type)
        {
            return m_panel.Insert("insert into ip_addresses (ip_address, type) values (@p0, @p1)", address, type);
        }

        private object addClient(string login, object poolIpId)
        {
            // The client's IP pool holds one address; the pool ID is the address's ID.
            m_panel.Insert("insert into Repository (rep_id, component_id) values (@p0, @p0)", poolIpId);
            // pname is what the quick info shows as the account's contact.
            return m_panel.Insert("insert into clients (pname, login, pool_id) values (@p0, @p1, @p2)", "Contact " + login, login, poolIpId);
        }

        private object addDomain(string name, object clientId)
        {
            return m_panel.Insert("insert into domains (name, displayName, cl_id) values (@p0, @p0, @p1)", name, clientId);
        }

        private static string[] sources(string mapXml, string kind)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(mapXml);
            // Matches the kind element at any depth and returns the source texts in document
            // order.
            return doc.SelectNodes("//" + kind + "/ip/source").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        [Fact]
        public void QuickInfoListsClientsWithTheirDomains()
        {
            object ip = addIp("192.0.2.10", "shared");
            object client = addClient("qi" + m_tag, ip);
            addDomain("a" + m_tag + ".test", client);
            addDomain("b" + m_tag + ".test", client);

            IAgent agent = newAgent();
            // Initialize must succeed before quick info is read.
            Assert.True(agent.Initialize(null));
            Assert.Equal(AgentStatus.Initialized, agent.Status);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(agent.GetQuickInfoXml());
            XmlElement account = (XmlElement)doc.SelectSingleNode("//account[@name='qi" + m_tag + "']");
            Assert.NotNull(account);
            Assert.Equal("Contact qi" + m_tag, account.GetAttribute("contact"));
            // Names are sorted so that the dump order does not matter.
            Assert.Equal(new[] { "a" + m_tag + ".test", "b" + m_tag + ".test" },
                account.SelectNodes("domain").Cast<XmlElement>().Select(d => d.GetAttribute("name")).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void NoDumpFormatVersionWithoutThePanel()
        {
            PanelSetup.RemovePanel();
            // With the registry key removed, no dump format version can be found. Dispose's later
            // removal of the same key is skipped quietly.
            Assert.Null(DraveVio.PsaUtils.getPSABUVersion());
        }

        [Fact]
        public void IpMapHasAllAddressesOrThoseOfTheSelectedAccounts()
        {
            object shared = addIp("192.0.2.21", "shared");
            // Used only by the other client's pool, so it appears in the full map but not in the
            // selection.
            object unused = addIp("192.0.2.22", "shared");
            object exclusive = addIp("192.0.2.23", "exclusive");
            object client = addClient("ip" + m_tag, exclusive);
            object other = addClient("ot" + m_tag, unused);
            object web = addDomain("web" + m_tag + ".test", client);
            // The web domain's collection ID equals its domain ID, and that collection holds the
            // shared address.
            m_panel.Insert("insert into IpAddressesCollections (ipCollectionId, ipAddressId) values (@p0, @p1)", web, shared);
            m_panel.Insert("insert into DomainServices (dom_id, type, ipCollectionId) values (@p0, 'web', @p0)", web);
            // A domain without a web service: its address comes from its DNS A record.
            object dns = m_panel.Insert("insert into domains (name, displayName, cl_id, dns_zone_id) values (@p0, @p0, @p1, 7000 + @p1)", "dns" + m_tag + ".test", other);
            // The zone ID is computed from the same client ID as the domain's, so the A record
            // lands in that domain's zone. The displayHost has a trailing dot.
            m_panel.Insert("insert into dns_recs (dns_zone_id, type, displayHost, val) values (7000 + @p0, 'A', @p1, '192.0.2.24')", other, "dns" + m_tag + ".test.");

            IAgent agent = newAgent();
            // A null selection gives every address.
            string all = agent.GetIPAddressesXml(null);
            Assert.Contains("192.0.2.21", sources(all, "shared"));
            Assert.Contains("192.0.2.22", sources(all, "shared"));
            Assert.Contains("192.0.2.23", sources(all, "exclusive"));

            string selected = agent.GetIPAddressesXml(string.Format(
                "<accountslist><account name='ip{0}'><domain name='web{0}.test'/></account><domain name='dns{0}.test'/></accountslist>", m_tag));
            // .21 comes through the web domain's collection and .24 from the DNS record; the
            // unused .22 is left out. The client's pool address .23 is listed as exclusive.
            Assert.Equal(new[] { "192.0.2.21", "192.0.2.24" }, sources(selected, "shared").OrderBy(s => s).ToArray());
            Assert.Equal(new[] { "192.0.2.23" }, sources(selected, "exclusive"));
        }
    }
}
