/*
 * Adds APS data to site application dumps. parseApplicationInstanceInfo reads each installed
 * instance's XML and fills in registry ids, package id, context and license. It also records
 * lookups in the fields, which dumpApplicationDatabase and dumpSiteAppContent later read by
 * database id and registry id. Parsing must therefore run first on the same object. Each APS
 * archive file found on disk is added to the content and then deleted.
 */
using System;
using System.Xml.XPath;
using psa9dumpagent;
using psadumpschema;
using psadumpschema.Types;
using psadumpagent;
using System.IO;
using System.Collections.Generic;
using psa100dumpagent;

namespace psa103dumpagent
{
	public class SiteAppDumpObject : psa100dumpagent.SiteAppDumpObject
	{
		/// <summary>
		/// Maps an instance's registry id to its backup archive path on disk; dumpSiteAppContent
		/// reads it.
		/// </summary>
		private Dictionary<string, string> m_aplicationApscDumps = new Dictionary<string, string>();
		/// <summary>
		/// Numbers archive content names; the counter is pre-incremented, so the first archive is
		/// named sapp_apsc1.
		/// </summary>
		private int m_apscArchiveCounter = 0;
		/// <summary>
		/// Both maps are keyed by a database element's id attribute and hold its registry id and
		/// application user name.
		/// </summary>
		private	Dictionary<string, string> m_databasesRegistryIds = new Dictionary<string, string>();
		private	Dictionary<string, string> m_databasesApplicatonUser = new Dictionary<string, string>();

		public SiteAppDumpObject(Psa9DumpAgent dumpAgent, Site domain) : base(dumpAgent, domain)
		{
		}

		protected override SappInstalled parseApplicationInstanceInfo(XPathNavigator sappInstalledNavigator)
		{
			SappInstalled application = base.parseApplicationInstanceInfo(sappInstalledNavigator);

			// The aps-registry-id, backup-archive-file and sapp-installdir/aps-registry-id nodes
			// must be present, since SelectSingleNode returns null for a missing node.
			application.apsRegistryId = new ApsRegistryId(sappInstalledNavigator.SelectSingleNode("sapp-installed/aps-registry-id").ToString());

			XPathNavigator packageId = sappInstalledNavigator.SelectSingleNode("sapp-installed/sapp-spec/sapp-package-id");
			if (packageId != null)
			{
				application.sappSpec.sappPackageId = packageId.ToString();
			}

			// Dictionary.Add throws if this object parses the same registry id twice, and likewise
			// for a repeated database id below.
			m_aplicationApscDumps.Add(application.apsRegistryId.Value, sappInstalledNavigator.SelectSingleNode("sapp-installed/backup-archive-file").ToString());

			application.sappInstalldir.apsRegistryId = new ApsRegistryId(sappInstalledNavigator.SelectSingleNode("sapp-installed/sapp-installdir/aps-registry-id").ToString());

			string xmlNamespace = sappInstalledNavigator.GetNamespace("");

			foreach (XPathNavigator db in sappInstalledNavigator.Select("sapp-installed/database"))
			{
				string dbname = db.GetAttribute("id", xmlNamespace);
				DumpEnv.addDebug("Add info for db " + dbname);
				m_databasesRegistryIds.Add(dbname, db.GetAttribute("aps-registry-id", xmlNamespace));
				m_databasesApplicatonUser.Add(dbname, db.GetAttribute("user", xmlNamespace));
			}

			addApplicationContext(sappInstalledNavigator, application);

			addApplicationLicense(sappInstalledNavigator, application);

			return application;
		}

		private static void addApplicationLicense(XPathNavigator sappInstalledNavigator, SappInstalled application)
		{
			XPathNavigator licenseNavigator = sappInstalledNavigator.SelectSingleNode("sapp-installed/sapp-license");
			if (null == licenseNavigator) return;

			application.license = new SAppLicense();
			application.license.apsRegistryId = new ApsRegistryId(licenseNavigator.SelectSingleNode("aps-registry-id").Value);
			application.license.licenseType = licenseNavigator.SelectSingleNode("license-type").Value;
			application.license.activationCode = licenseNavigator.SelectSingleNode("activation-code").Value;
		}

		protected override Database dumpApplicationDatabase(object owner, string ownerGuid, string dbId, SappInstalled siteApp)
		{
			this.DumpEnv.addDebug("Fill db " + dbId);
			Database database = base.dumpApplicationDatabase(owner, ownerGuid, dbId, siteApp);
			// The indexers throw KeyNotFoundException for a database id that parsing did not
			// record.
			database.apsRegistryId = new ApsRegistryId(m_databasesRegistryIds[dbId]);

			string databaseUser = m_databasesApplicatonUser[dbId];

			// Only users whose name matches the recorded application user, ignoring case, get the
			// database's registry id.
			foreach (DbUser user in database.dbuser)
			{
				if (0 == String.Compare(user.name, databaseUser, StringComparison.OrdinalIgnoreCase))
				{
					user.apsRegistryId = new ApsRegistryId(m_databasesRegistryIds[dbId]);
				}
			}

			return database;
		}

		protected override void dumpSiteAppContent(object owner, SappInstalled siteApp, string vhostDir)
		{
			base.dumpSiteAppContent(owner, siteApp, vhostDir);
			// For conflict dumps the base content is still added, but the archive is neither added
			// nor deleted.
			if (this.DumpEnv.Params.ForConflicts)
			{
				return;
			}

			string fileNameInFs = m_aplicationApscDumps[siteApp.apsRegistryId.Value];
			if (File.Exists(fileNameInFs))
			{
				try
				{
					base.addFileToContent(siteApp, CidType.sapp_apsc, fileNameInFs, owner, "sapp_apsc" + ++m_apscArchiveCounter);
				}
				finally
				{
					// The archive file is deleted even when adding it fails.
					File.Delete(fileNameInFs);
				}
			}
		}

		private static void addApplicationContext(XPathNavigator sappInstalledNavigator, SappInstalled application)
		{
			string xmlNamespace = sappInstalledNavigator.GetNamespace("");

			XPathNavigator contextNavigator = sappInstalledNavigator.SelectSingleNode("sapp-installed/context");
			application.context = new SappContext(contextNavigator.GetAttribute("type", xmlNamespace));
		}
	}
}
