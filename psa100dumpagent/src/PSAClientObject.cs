/*
 * Extends the version 9 client dump with client-level data: vendor identity, subscription, users,
 * roles and external id. All of these are read in dumpClientExtra through a PSADumpObjectExt
 * helper and the agent's SubscriptionDumper. The site-builder reseller and SApp items are
 * suppressed. Limits and permissions are dumped only when the misc flag for the upgraded business
 * model is true.
 */
using System;
using System.Linq;
using psabackupcommon.Logger;
using psa9dumpagent;
using psadumpagent;
using psadumpagent.Dumpers;
using psadumpschema;

namespace psa100dumpagent
{
    public class PSAClientObject : psa9dumpagent.PSAClientObject
    {
        /// <summary>
        /// Helper bound to this client object; dumpClientExtra uses it for the vendor lookup and
        /// for the users and roles dumps.
        /// </summary>
        protected PSADumpObjectExt m_dumpObjectExt;

        #region Initialization

        
        public PSAClientObject(Psa9DumpAgent dumpAgent, object owner, Client client, string[] domainNames)
            : base(dumpAgent, owner, client, domainNames)
        {
            m_dumpObjectExt = new PSADumpObjectExt(this);
        }

        #endregion

        /// <summary>
        /// A missing clients row throws BUException before anything else is filled in. The
        /// subscription is assigned only when one is found, so otherwise the existing preferences
        /// value stays.
        /// </summary>
        protected override void dumpClientExtra()
        {
            using (var rs = Db.query("select vendor_id from clients where `login` = '?'", Client.name))
            {
                if (!rs.next())
                    throw new BUException(string.Format("Could not found client '{0}' in the database!", Client.name));
                var vendorInfo = m_dumpObjectExt.getVendorInfo(rs.getItemByName("vendor_id"));
                // Empty vendor values are stored as null rather than as empty strings.
                Client.vendor_guid = string.IsNullOrEmpty(vendorInfo.Item1) ? null : vendorInfo.Item1;
                Client.vendor_login = string.IsNullOrEmpty(vendorInfo.Item2) ? null : vendorInfo.Item2;
            }
            var subscription = ((Dumpers.DumpersFactory) DumpAgent.DumpersFactory).SubscriptionDumper.getSubscription(Client.id, "client");
            if (subscription != null)
                Client.preferences.subscription = subscription;
            m_dumpObjectExt.dumpUsers(Client, Client.name);
            m_dumpObjectExt.dumpRoles(Client, Client.name);
            // The external id is skipped when dumping for conflicts.
            if (!DumpEnv.Params.ForConflicts)
                dumpExternalId();
        }

        private void dumpExternalId()
        {
            using (var rs = Db.query("SELECT external_id from clients where guid = '?'", Client.guid))
            {
                // The external id is set only when a row exists and its value is non-empty;
                // otherwise the field keeps its previous value.
                if (rs.next() && !string.IsNullOrEmpty(rs["external_id"]))
                    Client.externalId = rs["external_id"];
            }
        }

        protected override void dumpDomainTemplates()
        {
            Client.preferences.domainTemplate = DumpAgent.DumpersFactory.TemplateDumper.getDomainTemplates(Client.id);
        }

        protected override SbReseller dumpSiteBuilderReseller()
        {
            return null;
        }

        /** Dump preferences/limitsAndPermission/limitGroup
         * and preferences/limitsAndPermission/permissionGroup
         * */
        protected override void dumpLimitsAndPermissions(string limitsId, string permId)
        {
            // Two conditions must hold: the upgrade flag is true, and at least one id is non-empty
            // and not "0". For example, limitsId "0" with permId "12" calls the base method with
            // both ids, while "0" with "" dumps nothing.
            if (isBuisinessModelUpgraded())
            {
                if ((!string.IsNullOrEmpty(limitsId) && limitsId != "0") ||
                    (!string.IsNullOrEmpty(permId) && permId != "0"))
                    base.dumpLimitsAndPermissions(limitsId, permId);
            }
        }

        private bool isBuisinessModelUpgraded()
        {
            // The comparison ignores case against "True", so "true" also passes; a missing misc
            // row gives false.
            using (var rs = Db.query("SELECT `val` FROM misc WHERE param = '?'", "buisiness_model_upgraded"))
                return rs.next() && string.Compare(rs["val"], Boolean.TrueString, true) == 0;
        }

        protected override SAppItem[] dumpSAppItems()
        {
            // Returns an empty array rather than null.
            return new SAppItem[0];
        }
    }
}
