/*
 * Each theory row builds a panel database for one version and edition, holding a shared IP, an
 * admin, a client, that client's virtual-hosting domain and its system user. It then picks the
 * matching platform, initializes its agent and checks that the IP is listed for the client. Next
 * it runs PrepareDump into a temporary folder and checks the status, format ID and format version,
 * and the domain's system user in the written dump.xml. Dispose removes the panel setup and the
 * folder after each row.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using ForeignMigratorCore;
using PleskMigratorPlatform;
using Xunit;

namespace Tests.Platforms
{
    // A dump of the selected accounts through the panel 8.6, 9.x, 10.0-10.3 and small business platforms'
    // agents, written by the version's dump agent into the dump folder with the domain's hosting.
    public class PleskDumpTests : IDisposable
    {
        private PanelSetup m_panel;
        /// <summary>
        /// Eight hex characters from a new GUID, used in every login and domain name so names
        /// differ from run to run.
        /// </summary>
        private readonly string m_tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// xUnit creates a new instance for each theory row, so each row dumps into its own folder.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "panel-dump-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // m_panel stays null when the PanelSetup constructor throws.
            if (m_panel != null)
                m_panel.Dispose();
            if (Directory.Exists(m_dir))
                Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Edition is checked first, so "10.3.1" with "smb" gets the small business platform.
        /// Otherwise the first four characters pick the platform: "8.6.0" gives "8.6.", "10.2.0"
        /// gives "10.2", and any unmatched prefix falls to 10.3. A version shorter than four
        /// characters makes Substring throw.
        /// </summary>
        private static IMigratorPlatform platformFor(string version, string edition)
        {
            if (edition == "smb")
                return new SmbMigratorPlatformImpl();
            switch (version.Substring(0, 4))
            {
                case "8.6.": return new Plesk86MigratorPlatform.Plesk86MigratorPlatformimpl();
                case "9.5.": return new Plesk9MigratorPlatformImpl();
                case "10.0": return new Plesk100MigratorPlatformImpl();
                case "10.1": return new Plesk101MigratorPlatformImpl();
                case "10.2": return new Plesk102MigratorPlatformImpl();
                default: return new Plesk103MigratorPlatformImpl();
            }
        }

        [Theory]
        [InlineData("8.6.0", "")]
        [InlineData("9.5.4", "")]
        [InlineData("10.0.1", "")]
        [InlineData("10.1.0", "")]
        [InlineData("10.2.0", "")]
        [InlineData("10.3.1", "")]
        [InlineData("10.3.1", "smb")]
        public void PrepareDumpWritesTheSelectedAccounts(string version, string edition)
        {
            m_panel = new PanelSetup(version, edition);
            // The value Insert returns is passed as a parameter to later rows, linking them to
            // this IP.
            object ip = m_panel.Insert("insert into ip_addresses (ip_address, type) values ('192.0.2.31', 'shared')");
            m_panel.Insert("insert into Repository (rep_id, component_id) values (@p0, @p0)", ip);
            object admin = m_panel.Insert("insert into clients (login, type, pool_id) values (@p0, 'admin', @p1)", "ad" + m_tag, ip);
            object client = m_panel.Insert("insert into clients (pname, login, pool_id, vendor_id) values ('Dump Client', @p0, @p1, @p2)", "du" + m_tag, ip, admin);
            object domain = m_panel.Insert("insert into domains (name, displayName, cl_id, vendor_id, htype) values (@p0, @p0, @p1, @p2, 'vrt_hst')", "du" + m_tag + ".test", client, admin);
            object sysUser = m_panel.Insert("insert into sys_users (login) values (@p0)", "du" + m_tag);
            m_panel.Insert("insert into hosting (dom_id, ip_address_id, sys_user_id, www_root) values (@p0, @p1, @p2, 'httpdocs')", domain, ip, sysUser);

            IMigratorPlatform platform = platformFor(version, edition);
            Assert.True(platform.PlatformDetected);
            IAgent agent = platform.GetAgent(Guid.NewGuid());
            Assert.True(agent.Initialize(null));
            // The account name has to equal the client login inserted above.
            Assert.Contains("192.0.2.31", agent.GetIPAddressesXml(string.Format("<accountslist><account name='du{0}'/></accountslist>", m_tag)));

            DumpDescription desc = new DumpDescription(agent.PlatformID, null);
            desc.m_RemoteNativeDumpDirectory = m_dir;
            DumpDescription result = agent.PrepareDump(desc, string.Format(
                "<accountslist><account name='du{0}'><domain name='du{0}.test'/></account></accountslist>", m_tag));

            Assert.Equal(AgentStatus.Dumped, agent.Status);
            Assert.Equal(DraveVio.Msc.psabackupDumpFormatId, result.m_FormatID);
            // The expected version drops the last component: "10.3.1" gives 10.3 and "8.6.0" gives
            // 8.6.
            Assert.Equal(new Version(version.Remove(version.LastIndexOf('.'))), result.m_FormatVersion);
            XmlDocument dump = new XmlDocument();
            // Single fails unless exactly one dump.xml exists anywhere under the folder.
            dump.Load(Directory.GetFiles(m_dir, "dump.xml", SearchOption.AllDirectories).Single());
            // The dumped system user has to equal the sys_users login inserted for the domain's
            // hosting.
            Assert.Equal("du" + m_tag, dump.SelectSingleNode(string.Format(
                "//domain[@name='du{0}.test']/phosting/preferences/sysuser/@name", m_tag)).Value);
        }
    }
}
