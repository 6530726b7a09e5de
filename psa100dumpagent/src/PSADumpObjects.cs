/*
 * Extends the psa9 reseller and server dump objects for this agent version. PSAResellerObject
 * dumps extra client data (vendor GUID, subscription, users, roles, external id).
 * assignClientToReseller then copies that data onto the Reseller. ServerDumpObject loads the
 * admin's client parameters when it is built, and loads smb_settings before running the base
 * server dump. After the base dump it adds the admin's users and roles. Unless the dump is for
 * conflicts, it also adds the external id, drilldowns, panel mode, site isolation, Site Builder
 * content and the billing connection. Both classes use a PSADumpObjectExt built over themselves,
 * and several overrides extend the base results instead of replacing them.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using psadumpagent;
using psa9dumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa100dumpagent
{
   public class PSAResellerObject : psa9dumpagent.PSAResellerObject
   {
      /// <summary>
      /// A helper that wraps this same object. It is created right after the base constructor and
      /// used for vendor, user, role and billing lookups.
      /// </summary>
      protected PSADumpObjectExt m_dumpObjectExt;
      public PSAResellerObject(psa9dumpagent.Psa9DumpAgent dumpAgent, object owner, Reseller reseller, String[] clientNames, String[] domainNames)
         : base(dumpAgent, owner, reseller, clientNames, domainNames)
      {
         m_dumpObjectExt = new PSADumpObjectExt(this);
      }

      /// <summary>
      /// Finds the client's vendor_id by login. A missing client throws BUException, while the
      /// other steps in this method only warn. The vendor GUID is set to null when the vendor is
      /// not found or its guid is empty.
      /// </summary>
      protected override void dumpClientExtra()
      {
         //Extract and dump vendor GUID
         using (var rs = Db.query("select vendor_id from clients where `login` = '?'", Client.name))
         {
            if(!rs.next())
               throw new BUException(string.Format("Could not found client '{0}' in the database!", Client.name));

            var vendorInfo = m_dumpObjectExt.getVendorInfo(rs.getItemByName("vendor_id"));
            Client.vendor_guid = (vendorInfo == null || String.IsNullOrEmpty(vendorInfo.Item1)) ? null : vendorInfo.Item1;
         }
         // The cast requires the agent's factory to be this agent's Dumpers.DumpersFactory. A null
         // subscription leaves whatever value is already in the preferences.
         Subscription clientSubType = ((Dumpers.DumpersFactory)DumpAgent.DumpersFactory).SubscriptionDumper.getSubscription(Client.id, "client");
         if (clientSubType != null)
            Client.preferences.subscription = clientSubType;
         // Users and roles are attached to Client here, and assignClientToReseller copies these
         // lists to the Reseller.
         m_dumpObjectExt.dumpUsers(Client, Client.name);
         m_dumpObjectExt.dumpRoles(Client, Client.name);

         if (!DumpEnv.Params.ForConflicts)
         {
            dumpExternalId();
         }
      }

      /// <summary>
      /// Sets Client.externalId only when the row exists and the value is non-empty. Otherwise the
      /// current value is kept.
      /// </summary>
      private void dumpExternalId()
      {
         using (var rs = Db.query("SELECT external_id from clients where guid = '?'", Client.guid))
         {
            if (rs.next() && !String.IsNullOrEmpty(rs["external_id"]))
               Client.externalId = rs["external_id"];
         }
      }

      /// <summary>
      /// Runs after base.assignClientToReseller. The users and roles lists are assigned by
      /// reference, so Reseller and Client share the same list objects.
      /// </summary>
      protected override void assignClientToReseller()
      {
         base.assignClientToReseller();
         Reseller.preferences.subscription = Client.preferences.subscription;
         Reseller.vendor_guid = Client.vendor_guid;
         Reseller.users = Client.users;
         Reseller.roles = Client.roles;
         Reseller.externalId = Client.externalId;
      }

      /// <summary>
      /// Client templates are stored on the Reseller's preferences, while domain templates stay on
      /// Client. Both are fetched by Client.id.
      /// </summary>
      protected override void dumpClientTemplates()
      {
         Reseller.preferences.clientTemplate = DumpAgent.DumpersFactory.TemplateDumper.getClientTemplates(Client.id);
      }

      protected override void dumpDomainTemplates()
      {
         Client.preferences.domainTemplate = DumpAgent.DumpersFactory.TemplateDumper.getDomainTemplates(Client.id);
      }

      /// <summary>
      /// Returns no Site Builder reseller and, below, an empty SApp item array in place of the base
      /// behaviour.
      /// </summary>
      protected override SbReseller dumpSiteBuilderReseller()
      {
         return null;
      }

      protected override SAppItem[] dumpSAppItems()
      {
         return new SAppItem[] { };
      }
   }

   public class ServerDumpObject : psa9dumpagent.ServerDumpObject
   {
      /// <summary>
      /// These are keys into serverParams. The two internal constants can be read elsewhere in the
      /// assembly.
      /// </summary>
      internal const string MISC_POWER_USER_PANEL = "power_user_panel";
      internal const string MISC_BUSINESS_MODEL_UPGRADED = "buisiness_model_upgraded";
      private const string MISC_VISIBILITY_DOMAIN_REGISTRATION_URL = "domain_registration_url";
      private const string MISC_VISIBILITY_DOMAIN_MANAGEMENT_URL = "domain_management_url";
      private const string MISC_VISIBILITY_CERT_PURCHASING_URL = "cert_purchasing_url";
      private const string MISC_VISIBILITY_MPC_PORTAL_URL = "mpc_portal_url";
      private const string MISC_DISABLE_MAIL_UI = "disable_mail_ui";
      protected PSADumpObjectExt m_dumpObjectExt;
      /// <summary>
      /// Filled in the constructor from all cl_param rows for the admin. If a parameter name
      /// repeats, the later row overwrites the earlier one.
      /// </summary>
      protected Dictionary<string, string> m_adminClientParams = new Dictionary<string, string>();
      /// <summary>
      /// Filled at the start of doServerDump, before base.doServerDump runs.
      /// </summary>
      protected Dictionary<string, string> m_smbSettings = new Dictionary<string, string>();

      public ServerDumpObject(psa9dumpagent.Psa9DumpAgent dumpAgent, Admin owner, Server server)
         : base(dumpAgent, owner, server)
      {
         m_dumpObjectExt = new PSADumpObjectExt(this);
         // Admin must already be set by the base constructor, because its id is used in this
         // query.
         using (var rs = Db.query("SELECT `param`, `val` FROM `cl_param` WHERE `cl_id` = ?", Admin.id))
         {
            while (rs.next())
               m_adminClientParams[rs["param"]] = rs["val"];
         }
      }

      protected override void doServerDump()
      {
         using(var rs = Db.query("SELECT `name`, `value` FROM smb_settings"))
         {
            while(rs.next())
               m_smbSettings[rs["name"]] = rs["value"];
         }

         // The admin's users and roles are dumped only after the base server dump has finished.
         base.doServerDump();
         m_dumpObjectExt.dumpUsers(Admin, Admin.Name);
         m_dumpObjectExt.dumpRoles(Admin, Admin.Name);

         if (!DumpEnv.Params.ForConflicts)
         {
            dumpExternalId();
            dumpDrilldowns();
            dumpPanelMode();
            dumpSiteIsolation();
            try
            {
               // A Site Builder failure becomes a warning, so the billing connection below is
               // still dumped.
               new SiteBuilderDumpObject(DumpAgent, Server).dump();
            }
            catch (Exception ex)
            {
               DumpEnv.addWarning("Unable to backup server Site Builder content", ex.Message);
            }

            // This is null when the admin has no billing URL or the lookup failed.
            Server.properties.ppbConnection = m_dumpObjectExt.getPpbConnection(Admin.id);
         }
      }

      private void dumpSiteIsolation()
      {
         try
         {
            DumpEnv.addDebug("Dumping site isolation config");
            string filename = Path.Combine(CommonEnv.PanelAdminConfDir, "site_isolation_settings.ini");
            // SiteIsolation is created only when the ini file exists, so Server.siteIsolation can
            // stay unset. The file content is stored as base64.
            if (File.Exists(filename))
            {
               Server.siteIsolation = new SiteIsolation();
               Server.siteIsolation.config =
                  psa9dumpagent.ServerDumpObject.getFileContentAsBase64String(filename);
            }
         }
         catch(Exception ex)
         {
            DumpEnv.addWarning("Unable to backup site isolation config", ex.Message);
         }
      }

      private void dumpPanelMode()
      {
         Server.serverPreferences.panelMode = new PanelModeTypeEntity(isPowerUserMode() ? PanelModeType.power_user : PanelModeType.basic);
      }

      protected bool isPowerUserMode()
      {
         // The value is compared with "True" ignoring case. For example, "true" gives power user
         // mode, while "1" or a missing key gives basic mode.
         return serverParams.ContainsKey(MISC_POWER_USER_PANEL) && String.Compare(serverParams[MISC_POWER_USER_PANEL], Boolean.TrueString, true) == 0;
      }

      private void dumpDrilldowns()
      {
         try
         {
            // A configuration-only dump skips the drilldown file.
            if (DumpEnv.ConfigurationOnly)
               return;

            string filename = Path.Combine(CommonEnv.PanelAdminConfDir, "custom-health-config.xml");
            if (File.Exists(filename))
               addFileToContent(Server, CidType.drilldown_conf, filename, Admin, "dd_conf");
         }
         catch (Exception ex)
         {
            DumpEnv.addWarning("Unable to backup drilldowns config", ex.Message);
         }
      }

      private void dumpExternalId()
      {
         // Only the first row of type admin is read.
         using (var rs = Db.query("SELECT external_id from clients where type = 'admin'"))
         {
            if (rs.next() && !String.IsNullOrEmpty(rs["external_id"]))
               Admin.externalId = rs["external_id"];
         }
      }

      override protected void dumpAccountTemplates()
      {
         Server.accountTemplates = new AccountTemplates();
         Server.accountTemplates.domainTemplate = DumpAgent.DumpersFactory.TemplateDumper.getDomainTemplates(Admin.id);
         Server.accountTemplates.clientTemplate = DumpAgent.DumpersFactory.TemplateDumper.getClientTemplates(Admin.id);
         Server.accountTemplates.resellerTemplate = DumpAgent.DumpersFactory.TemplateDumper.getResellerTemplates(Admin.id);
      }

      public override void dumpDomainsRequiredSappPackages(IList<Domain> dumpedDomains)
      {
         ((Dumpers.DumpersFactory)DumpAgent.DumpersFactory).ApsPackagesDumper(Server, Admin).addDomainsRequiredSappPackagesToServer(dumpedDomains);
      }

      override protected void dumpApplicationVault()
      {
         Server.applicationVault = ((Dumpers.DumpersFactory)DumpAgent.DumpersFactory).ApsPackagesDumper(Server, Admin).dumpApplicationVault();
      }

      override protected List<String> getSupportedAspNetComponents()
      {
         // Appends asp_dot_net4 to the list built by the base method.
         List<String> supportedAspNet = base.getSupportedAspNetComponents();
         supportedAspNet.Add("asp_dot_net4");
         return supportedAspNet;
      }

      protected override ControlsVisibility dumpControlsVisibility()
      {
         // Each URL overrides the base value only when its key exists in serverParams. Otherwise
         // the base value is kept.
         ControlsVisibility visibility = base.dumpControlsVisibility();
         if (serverParams.ContainsKey(MISC_VISIBILITY_DOMAIN_REGISTRATION_URL))
            visibility.domainRegistrationUrl = serverParams[MISC_VISIBILITY_DOMAIN_REGISTRATION_URL];
         if (serverParams.ContainsKey(MISC_VISIBILITY_DOMAIN_MANAGEMENT_URL))
            visibility.domainManagementUrl = serverParams[MISC_VISIBILITY_DOMAIN_MANAGEMENT_URL];
         if (serverParams.ContainsKey(MISC_VISIBILITY_CERT_PURCHASING_URL))
            visibility.certPurchasingUrl = serverParams[MISC_VISIBILITY_CERT_PURCHASING_URL];
         if (serverParams.ContainsKey(MISC_VISIBILITY_MPC_PORTAL_URL))
            visibility.mpcPortalUrl = serverParams[MISC_VISIBILITY_MPC_PORTAL_URL];

         return visibility;
      }

      /// <summary>
      /// Joins IP addresses with their certificates, so only IPs whose certificate row exists are
      /// returned. Rows that fail add a warning and are left out of the result.
      /// </summary>
      protected override List<SystemIp> dumpSystemIp(Dictionary<string, string> ipIds, List<string> certIds)
      {
         DumpEnv.addDebug("Dump server ip settings");
         List<SystemIp> result = new List<SystemIp>();

         string queryForIps = "SELECT i.`id`, `ip_address`, `mask`,  `iface`, `ftps`, c.`pvt_key` " +
                              "FROM `IP_Addresses` i, `certificates` c " +
                              "WHERE c.`id` = i.`ssl_certificate_id`";

         object[] queryArgs = new object[0];
         if (certIds != null && certIds.Count > 0)
         {
            // Adds one placeholder per id. For example, certIds ["3","7"] gives " AND
            // i.`ssl_certificate_id` IN (?, ?)" with the arguments 3 and 7. A null or empty list
            // selects all joined IPs.
            queryForIps += " AND i.`ssl_certificate_id` IN (" + String.Join(", ", certIds.Select(id => "?").ToArray()) + ")";
            queryArgs = certIds.Cast<object>().ToArray();
         }

         using (var rs = Db.query(queryForIps, queryArgs))
         {
            while (rs.next())
            {
               string ipAddress = rs["ip_address"];
               try
               {
                  // This runs before the SystemIp is built, so an IP whose later steps fail still
                  // stays in ipIds. Add throws on a repeated id, and that row becomes a warning.
                  if (ipIds != null)
                     ipIds.Add(rs["id"], ipAddress);

                  SystemIp ipDump = new SystemIp();
                  ipDump.ip = new Ip();
                  // The IP type is the one recorded for this address under the admin's account
                  // name.
                  ipDump.ip.ipType = IpTypeEntity.Parse(
                     PsaStructure.GetAccountIpType(PsaStructure.GetAccountNameFromId(PsaStructure.GetAdminId()), ipAddress), true);
                  // IPAddress.Parse throws on a malformed address, which turns that row into a
                  // warning.
                  ipDump.ip.ipAddress = new CIpAddress(System.Net.IPAddress.Parse(ipAddress));
                  ipDump.ipInterface = rs["iface"];
                  ipDump.ipNetmask = rs["mask"];
                  ipDump.ftps = new CBoolean(rs["ftps"], false);
                  // The certificate is stored as a hash of the URL-encoded private key, not as the
                  // key itself.
                  ipDump.certificate = CommonEnv.getStringHash(base.urlEncoded(rs["pvt_key"]));
                  result.Add(ipDump);
               }
               catch (Exception ex)
               {
                  DumpEnv.addWarning(string.Format("Cannot dump server ip '{0}'", ipAddress), ex.Message);
               }
            }
         }

         return result;
      }

      protected override ServerPreferences dumpServerPreferences()
      {
         var prefs = base.dumpServerPreferences();
         // disableMailUi is set only when the key exists, and otherwise keeps the base value.
         if (serverParams.ContainsKey(MISC_DISABLE_MAIL_UI))
            prefs.disableMailUi = new CBoolean(serverParams[MISC_DISABLE_MAIL_UI]);
         return prefs;
      }
   }
}
