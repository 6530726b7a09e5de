/*
 * Models an installed site application in the dump for XmlSerializer. SappInstalled gathers the
 * package spec, install parameters, install directory, entry points, settings, license, context
 * and databases, each as a nested element class. The installed application, its install directory,
 * license, databases and database users all refer to the panel's APS registry through the same
 * ApsRegistryId type. Settings reuse SAppPackageSettings from the server's application vault.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using psadumpschema.Types;

namespace psadumpschema
{
    /// <summary>An installed site application (APS).</summary>
    public class SappInstalled : DumpObject
    {
        [XmlElement("cache-id")]
        public string cacheId;

        [XmlElement("aps-registry-id")]
        public ApsRegistryId apsRegistryId;

        [XmlElement("sapp-spec")]
        public SappSpec sappSpec;

        /// <summary>
        /// Each parameter becomes its own sapp-param element, with its name and value each carrying
        /// an encoding attribute.
        /// </summary>
        [XmlElement("sapp-param")]
        public SappParam[] sappParam;

        [XmlElement("sapp-installdir")]
        public SappInstalldir sappInstalldir;

        /// <summary>
        /// The field name differs from the element: entry points are written as repeated
        /// sapp-entry-point elements.
        /// </summary>
        [XmlElement("sapp-entry-point")]
        public SappEntryPoint[] entryPoint;

        [XmlElement("sapp-settings")]
        public SAppPackageSettings settings;

        [XmlElement("sapp-license")]
        public SAppLicense license;

        [XmlElement("context")]
        public SappContext context;

        /// <summary>
        /// Databases are written with their registry ids and users; databaseIds below holds only
        /// ids and is never serialized.
        /// </summary>
        [XmlElement("database")]
        public Database[] database;

        /// <summary>The ids of the application's databases, as the panel reports them (not written).</summary>
        [XmlIgnore]
        public List<string> databaseIds;
    }

    public class SappSpec
    {
        [XmlElement("sapp-name")]
        public string sappName;

        [XmlElement("sapp-version")]
        public string sappVersion;

        [XmlElement("sapp-release")]
        public string sappRelease;

        [XmlElement("sapp-package-id")]
        public string sappPackageId;
    }

    public class SappParam
    {
        [XmlElement("sapp-param-name")]
        public EncodingElementEntity sappParamName;

        [XmlElement("sapp-param-value")]
        public EncodingElementEntity sappParamValue;
    }

    public class SappInstalldir
    {
        [XmlElement("sapp-prefix")]
        public string sappPrefix;

        /// <summary>
        /// Present-or-absent flag: an instance writes an empty sapp-ssl element, and null leaves it
        /// out.
        /// </summary>
        [XmlElement("sapp-ssl")]
        public EmptyTypeEntity sappSsl;

        [XmlElement("aps-registry-id")]
        public ApsRegistryId apsRegistryId;
    }

    public class SappEntryPoint
    {
        [XmlElement("label")]
        public string label;

        [XmlElement("description")]
        public string description;

        [XmlElement("hidden")]
        public CBoolean hidden;

        [XmlElement("http")]
        public CBoolean http;

        [XmlElement("icon")]
        public string icon;

        [XmlElement("limits-and-permissions")]
        public SappLimitsAndPermissions limitsAndPermissions;
    }

    public class SappLimitsAndPermissions
    {
        [XmlElement("permission")]
        public SappPermission permission;
    }

    public class SappPermission
    {
        /// <summary>
        /// Field names differ from the XML: permissionCode is written as the name attribute, and
        /// permissionClass as class.
        /// </summary>
        [XmlAttribute("name")]
        public string permissionCode;

        [XmlAttribute("class")]
        public string permissionClass;
    }

    public class SAppLicense
    {
        [XmlElement("aps-registry-id")]
        public ApsRegistryId apsRegistryId;

        [XmlElement("license-type")]
        public string licenseType;

        [XmlElement("activation-code")]
        public string activationCode;
    }

    public class SappContext
    {
        [XmlAttribute("type")]
        public string type;

        /// <summary>
        /// XmlSerializer uses the parameterless constructor when reading; the other one sets the
        /// type attribute directly.
        /// </summary>
        public SappContext() { }

        public SappContext(string type)
        {
            this.type = type;
        }
    }

    /// <summary>The id of an object in the panel's APS registry.</summary>
    public class ApsRegistryId
    {
        /// <summary>
        /// XmlText makes the id the element's own text, giving
        /// &lt;aps-registry-id&gt;value&lt;/aps-registry-id&gt; with no child element.
        /// </summary>
        [XmlText]
        public string Value;

        public ApsRegistryId() { }

        public ApsRegistryId(string value)
        {
            Value = value;
        }
    }

    public class Database
    {
        /// <summary>
        /// id and name are attributes of the database element, while its registry id and users are
        /// child elements.
        /// </summary>
        [XmlAttribute("id")]
        public string id;

        [XmlAttribute("name")]
        public string name;

        [XmlElement("aps-registry-id")]
        public ApsRegistryId apsRegistryId;

        /// <summary>
        /// One dbuser element per user, repeated without a wrapper.
        /// </summary>
        [XmlElement("dbuser")]
        public DbUser[] dbuser;
    }

    public class DbUser
    {
        [XmlAttribute("name")]
        public string name;

        [XmlElement("aps-registry-id")]
        public ApsRegistryId apsRegistryId;
    }
}
