/*
 * Runs each panel version's dump env over rows the test inserts itself, then reads back the dump
 * XML. dumpServer builds an IP, an admin, reseller and client chain, and a webspace with hosting,
 * mail, a database, a site, a role, a user with a file-sharing account, and limit, permission and
 * template rows. It then dumps into a fresh temporary folder. The theory picks the env class by
 * version prefix and checks the XML, including parts that only later versions write. Dispose
 * removes the panel setup and the dump folder.
 */
using System;
using System.IO;
using System.Xml;
using psadumpagent;
using Xunit;

namespace Tests.Platforms
{
    // Whole-server dumps of the panel dump agents (10.0-10.3), started through their dump envs
    // as the panel agent starts them, over the test's own rows (a reseller's client with a webspace,
    // its site, mail, database, users and roles); the dump XML is read back.
    public class PanelDumpAgentTests : IDisposable
    {
        /// <summary>
        /// Eight hex characters appended to every login and name, so XPath queries find only this
        /// run's rows in the shared database.
        /// </summary>
        private readonly string m_tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// xUnit builds a new instance for each test case, so each version gets its own dump
        /// folder.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "panel-server-dump-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by dumpServer; Dispose checks it for null in case setup never ran.
        /// </summary>
        private PanelSetup m_panel;

        public void Dispose()
        {
            if (m_panel != null)
                m_panel.Dispose();
            if (Directory.Exists(m_dir))
                Directory.Delete(m_dir, true);
        }

        private XmlDocument dumpServer(string version, Func<DumpParams, DumpEnv> env)
        {
            m_panel = new PanelSetup(version);
            // Insert returns the new row's ID. The address's ID is reused as the repository and
            // pool IDs.
            object ip = m_panel.Insert("insert into ip_addresses (ip_address) values ('192.0.2.51')");
            m_panel.Insert("insert into Repository (rep_id, component_id) values (@p0, @p0)", ip);
            m_panel.Insert("insert into ip_pool (id, ip_address_id) values (@p0, @p0)", ip);
            object admin = m_panel.Insert("insert into clients (login, type, pool_id) values (@p0, 'admin', @p1)", "ad" + m_tag, ip);
            // Each parent is also the vendor, giving an admin, reseller and client chain that the
            // XPath below follows.
            object reseller = m_panel.Insert("insert into clients (login, type, pool_id, parent_id, vendor_id) values (@p0, 'reseller', @p1, @p2, @p2)", "re" + m_tag, ip, admin);
            object client = m_panel.Insert("insert into clients (login, type, pool_id, parent_id, vendor_id) values (@p0, 'client', @p1, @p2, @p2)", "cl" + m_tag, ip, reseller);
            // The domain's ID doubles as its IP collection ID in the DomainServices and
            // IpAddressesCollections rows below.
            object domain = m_panel.Insert("insert into domains (name, displayName, cl_id, vendor_id, htype) values (@p0, @p0, @p1, @p2, 'vrt_hst')", "do" + m_tag + ".test", client, reseller);
            object sysUser = m_panel.Insert("insert into sys_users (login) values (@p0)", "fu" + m_tag);
            m_panel.Insert("insert into hosting (dom_id, sys_user_id, www_root) values (@p0, @p1, 'httpdocs')", domain, sysUser);
            object account = m_panel.Insert("insert into accounts (password) values ('secret')");
            m_panel.Insert("insert into mail (mail_name, dom_id, postbox, account_id) values ('info', @p0, 'true', @p1)", domain, account);
            object db = m_panel.Insert("insert into data_bases (name, dom_id) values (@p0, @p1)", "db" + m_tag, domain);
            m_panel.Insert("insert into db_users (login, db_id) values (@p0, @p1)", "dbu" + m_tag, db);
            m_panel.Insert("insert into DomainServices (dom_id, type, ipCollectionId) values (@p0, 'mail', @p0), (@p0, 'web', @p0)", domain);
            m_panel.Insert("insert into IpAddressesCollections (ipCollectionId, ipAddressId) values (@p0, @p1)", domain, ip);

            // A webspace_id pointing at the first domain makes this domain a site under it.
            m_panel.Insert("insert into domains (name, displayName, cl_id, vendor_id, htype, webspace_id) values (@p0, @p0, @p1, @p2, 'vrt_hst', @p3)", "si" + m_tag + ".test", client, reseller, domain);
            // last_insert_id() here is the site's ID, so this line must follow the site insert
            // directly.
            m_panel.Insert("insert into hosting (dom_id, www_root) values (last_insert_id(), 'site')");
            object role = m_panel.Insert("insert into smb_roles (name, ownerId) values (@p0, @p1)", "ro" + m_tag, client);
            // A login with a backslash, as a Windows account's.
            object user = m_panel.Insert("insert into smb_users (login, contactName, ownerId, roleId) values (@p0, 'Site Editor', @p1, @p2)", "us" + m_tag + "\\ed", client, role);
            object provider = m_panel.Insert("insert into smb_serviceProviders (classname) values ('Smb_Service_Provider_FileSharing')");
            object sharing = m_panel.Insert("insert into smb_servicePermissions (serviceProviderId, permissionCode) values (@p0, 'sharing')", provider);
            // The externalId is what 10.3 writes as the user's file-sharing-id.
            m_panel.Insert("insert into smb_servicePermissionAccounts (servicePermissionId, userId, externalId) values (@p0, @p1, @p2)", sharing, user, "fs" + m_tag);

            // Limits, permissions and template items that the 10.x checkers refuse beside ones they take.
            m_panel.Insert("replace into misc (param, val) values ('buisiness_model_upgraded', 'true')");
            // The client's own ID is used as its limits and permissions ID, so the Limits and
            // Permissions rows keyed by that ID belong to it.
            m_panel.Insert("update clients set limits_id = @p0, perm_id = @p0 where id = @p0", client);
            m_panel.Insert("insert into Limits (id, limit_name, value) values (@p0, 'disk_space', '1000'), (@p0, 'max_box', '10')", client);
            m_panel.Insert("insert into Permissions (id, permission, value) values (@p0, 'create_domains', 'true'), (@p0, 'cgi', 'true')", client);
            object template = m_panel.Insert("insert into Templates (owner_id, type, name) values (@p0, 'domain_template', @p1)", admin, "tp" + m_tag);
            m_panel.Insert("insert into TmplData (tmpl_id, element, value) values (@p0, 'shell', '/bin/sh'), (@p0, 'cgi', 'true'), (@p0, 'hard_quota', 'true')", template);

            // Content under the panel root's vhosts\fs, which the 10.3 dump lists as file sharing
            // content.
            Directory.CreateDirectory(Path.Combine(m_panel.Root, "vhosts", "fs"));
            File.WriteAllText(Path.Combine(m_panel.Root, "vhosts", "fs", "shared.txt"), "shared file");

            // Dump returns the path of the written file, which is then loaded.
            string file = env(new DumpParams { DumpDirectory = m_dir }).Dump();
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            return doc;
        }

        [Theory]
        [InlineData("10.0.1")]
        [InlineData("10.1.0")]
        [InlineData("10.2.0")]
        [InlineData("10.3.1")]
        public void WholeServerIsDumped(string version)
        {
            // A version starting 10.0, 10.1 or 10.2 picks that package; anything else gets the
            // 10.3 env. The single cast gives the nested conditionals the common type DumpEnv.
            XmlDocument doc = dumpServer(version, p =>
                version.StartsWith("10.0") ? new psa100dump.PsaDumpEnv(p) : version.StartsWith("10.1") ? new psa101dump.PsaDumpEnv(p) :
                version.StartsWith("10.2") ? (DumpEnv)new psa102dump.PsaDumpEnv(p) : new psa103dumpagent.PsaDumpEnv(p));

            XmlElement root = doc.DocumentElement;
            // Only the first four characters are compared: "10.3.1" gives "10.3".
            Assert.Equal(version.Substring(0, 4), root.GetAttribute("dump-version"));
            // A missing node yields null, so a wrong name fails on the next line with a null
            // reference rather than an assertion.
            XmlNode client = root.SelectSingleNode(string.Format("reseller[@name='re{0}']/client[@name='cl{0}']", m_tag));
            XmlNode domain = client.SelectSingleNode(string.Format("domains/domain[@name='do{0}.test']", m_tag));
            Assert.NotNull(domain.SelectSingleNode("mailsystem/mailuser[@name='info']"));
            Assert.Equal("dbu" + m_tag, domain.SelectSingleNode(string.Format("databases[@name='db{0}']/dbuser/@name", m_tag)).Value);
            Assert.Equal("fu" + m_tag, domain.SelectSingleNode("phosting/preferences/sysuser/@name").Value);
            Assert.Equal("site", domain.SelectSingleNode(string.Format("phosting/sites/site[@name='si{0}.test']/phosting/@www-root", m_tag)).Value);
            // "\\ed" is one backslash in C#, and XPath literals have no escapes, so this matches
            // the stored login.
            XmlElement user = (XmlElement)client.SelectSingleNode(string.Format("users/user[@name='us{0}\\ed']", m_tag));
            Assert.Equal("ro" + m_tag, user.SelectSingleNode("limits-and-permissions/role-ref").InnerText);
            Assert.NotNull(client.SelectSingleNode(string.Format("roles/role[@name='ro{0}']", m_tag)));
            // 10.3 adds the user's file sharing account.
            Assert.Equal(version.StartsWith("10.3") ? "fs" + m_tag : "", user.GetAttribute("file-sharing-id"));
            // From 10.2 on the mail service and the hosting have their own IP lists.
            Assert.Equal(string.Compare(version, "10.2") < 0 ? 0 : 1, domain.SelectNodes("mailsystem/properties/ip[ip-address='192.0.2.51']").Count);
            Assert.Equal(string.Compare(version, "10.2") < 0 ? 0 : 1, domain.SelectNodes("phosting/properties/ip[ip-address='192.0.2.51']").Count);

            // 10.3 adds the file sharing folder to the server's content.
            Assert.Equal(version.StartsWith("10.3") ? 1 : 0, root.SelectNodes("server/content/cid[@type='fileSharingContent'][content-file='shared.txt']").Count);

            // The checkers leave out max_box, cgi and the domain template's cgi and hard_quota.
            Assert.Equal("disk_space", client.SelectSingleNode("limits-and-permissions/limit/@name").Value);
            // Exactly one limit and one permission must remain.
            Assert.Equal(1, client.SelectNodes("limits-and-permissions/limit").Count);
            Assert.Equal("create_domains", client.SelectSingleNode("limits-and-permissions/permission/@name").Value);
            Assert.Equal(1, client.SelectNodes("limits-and-permissions/permission").Count);
            XmlNode template = root.SelectSingleNode(string.Format("server/account-templates/domain-template[@name='tp{0}']", m_tag));
            Assert.Equal("shell", template.SelectSingleNode("item/name").InnerText);
            // Only the shell item survives.
            Assert.Equal(1, template.SelectNodes("item").Count);
        }
    }
}
