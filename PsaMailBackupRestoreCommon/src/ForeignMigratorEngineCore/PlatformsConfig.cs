/*
 * Handler of the program's "Platforms" config section:
 *   <Platforms><Platform ID="{platform id}"> ...that platform's settings... </Platform></Platforms>
 * Reading the section (ConfigurationSettings.GetConfig("Platforms")) keeps each platform's
 * settings as XML text, and GetConfig gives them by platform id, null for a platform that has none.
 */
using System.Collections;
using System.Configuration;
using System.Xml;

namespace ForeignMigratorEngineCore.Configuration
{
    public class PlatformsConfig : IConfigurationSectionHandler
    {
        private static readonly Hashtable m_configs = new Hashtable();

        public object Create(object parent, object configContext, XmlNode section)
        {
            foreach (XmlNode node in section.SelectNodes("Platform"))
            {
                m_configs[node.Attributes["ID"].Value] = node.InnerXml;
            }
            return m_configs;
        }

        public static string GetConfig(string platformID)
        {
            return (string)m_configs[platformID];
        }
    }
}
