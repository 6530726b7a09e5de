/*
 * Extends APS package dumping with data from one external utility call. The utility's XML output
 * of package global settings is parsed once, cached, and searched by each package's registryUid to
 * add the package id, its settings and its archive file. The cache lives for one
 * dumpApplicationVault call, so each vault dump reads fresh output.
 */
using System;
using psadumpagent;
using psadumpschema;
using psa9dumpagent.Dumpers;
using System.Xml.XPath;
using psa9dumpagent;
using System.IO;
using psa100dumpagent.Dumpers;
using psadumpschema.Types;
using System.Collections.Generic;
using System.Data;

namespace psa103dumpagent.Dumpers
{
	public class ApsPackagesDumper : psa100dumpagent.Dumpers.ApsPackagesDumper
	{
		public ApsPackagesDumper(Psa9DumpAgent dumpAgent, Server server, Admin admin) : base(dumpAgent, server, admin)
		{
		}

		private XPathNavigator m_packagesGlobalSettings = null;

		/// <summary>
		/// Runs the utility on first access and keeps the navigator. XPathDocument loads the whole
		/// text when it is built, so the navigator stays usable after the reader is disposed.
		/// </summary>
		private XPathNavigator packagesGlobalSettings
		{
			get
			{
				if (null == m_packagesGlobalSettings)
				{
					string output = this.DumpEnv.execCreationUtil("aps", "--get-packages-global-settings");
					this.DumpEnv.addDebug("Utility result: " + output);

					using (System.IO.StringReader reader = new System.IO.StringReader(output))
					{
						XPathDocument doc = new XPathDocument(reader);

						m_packagesGlobalSettings = doc.CreateNavigator();
					}
				}
				return m_packagesGlobalSettings;
			}
		}

		public override ApplicationVault dumpApplicationVault()
		{
			try
			{
				return base.dumpApplicationVault();
			}
			finally
			{
				// Clearing the cache here, even when the base dump throws, keeps a later vault
				// dump from reusing stale settings.
				m_packagesGlobalSettings = null;
			}
		}

		protected override SAppPackage dumpApsPackage(PSASQLRecordSet rs)
		{
			SAppPackage package = base.dumpApsPackage(rs);

			XPathNavigator packageId = packagesGlobalSettings.SelectSingleNode(String.Format("//package[registryUid='{0}']/sapp-package-id", rs["registryUid"]));
			// A package with no sapp-package-id node in the output keeps whatever the base dump
			// set.
			if (packageId != null)
			{
				package.sappPackageId = packageId.ToString();
			}

			dumpPackageGloabalSettings(rs, package);

			return package;
		}

		private void dumpPackageGloabalSettings(PSASQLRecordSet rs, SAppPackage package)
		{
			XPathNodeIterator settingsList = packagesGlobalSettings.Select(String.Format("//package[registryUid='{0}']/settings/setting", rs["registryUid"]));
			// With no matching setting nodes, package.settings stays unset. Otherwise each setting
			// takes its name node and every value node in order, so a setting with two value
			// elements gets a two-item list.
			if (settingsList.Count > 0)
			{
				package.settings = new SAppPackageSettings();
				package.settings.setting = new List<SAppPackageSetting>(settingsList.Count);
				foreach (XPathNavigator settingItem in settingsList)
				{
					SAppPackageSetting setting = new SAppPackageSetting();
					setting.name = settingItem.SelectSingleNode("name").Value;
					setting.value = new List<string>();
					foreach (XPathNavigator value in settingItem.Select("value"))
					{
						setting.value.Add(value.Value);
					}
					package.settings.setting.Add(setting);
				}
			}
		}

		protected override void dumpApsPackageArchive(PSASQLRecordSet rs, SAppPackage package)
		{
			XPathNavigator packageArchiveNav = packagesGlobalSettings.SelectSingleNode(String.Format("//package[registryUid='{0}']/package-archive", rs["registryUid"]));
			if (null != packageArchiveNav)
			{
				m_contentBuilder.AddFileToContent(package, CidType.sapp_package_archive, packageArchiveNav.Value, m_admin, rs["name"]);
				return;
			}

			// Without a package-archive node, no content is added and the package is reported
			// through InformationalException.
			throw new InformationalException("Information about APS package archive location is not available");
		}
	}
}
