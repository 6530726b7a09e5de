/*
 * Describes the server section of a panel dump as classes that XmlSerializer maps to and from XML.
 * Server gathers the properties, preferences, site isolation, account templates, application vault
 * and file sharing elements, and each of these nests further element classes down to plain strings
 * and the wrappers from psadumpschema.Types. Attributes map each field to its element or attribute
 * name, and fields left null are left out of the written XML. List and array fields marked
 * XmlElement become repeated sibling elements with no wrapping element, and a few fields start out
 * filled so that their elements are always written.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using psadumpschema.Types;

namespace psadumpschema
{
    public class Server : DumpObject
    {
        /// <summary>
        /// Created with the object, so a Server always writes a properties element, empty when none
        /// of its fields are set, and callers can fill its fields without a null check.
        /// </summary>
        [XmlElement("properties")]
        public ServerProperties properties = new ServerProperties();

        [XmlElement("preferences")]
        public ServerPreferences serverPreferences;

        [XmlElement("site-isolation")]
        public SiteIsolation siteIsolation;

        [XmlElement("account-templates")]
        public AccountTemplates accountTemplates;

        [XmlElement("application-vault")]
        public ApplicationVault applicationVault;

        [XmlElement("file-sharing")]
        public FileSharing fileSharing;
    }

    public class FileSharing
    {
        /// <summary>
        /// Starts empty so settings can be added at once; each entry becomes its own setting
        /// element directly under file-sharing, and an empty list writes none.
        /// </summary>
        [XmlElement("setting")]
        public List<FileSharingSetting> setting = new List<FileSharingSetting>();
    }

    public class FileSharingSetting
    {
        [XmlAttribute("name")]
        public string name;

        [XmlAttribute("value")]
        public string value;
    }

    public class ServerProperties
    {
        /// <summary>
        /// One system-ip element per address, repeated without a wrapper; a null or empty list
        /// writes none.
        /// </summary>
        [XmlElement("system-ip")]
        public List<SystemIp> systemIp;

        [XmlElement("controls-visibility")]
        public ControlsVisibility controlsVisibility;

        [XmlElement("ppb-connection")]
        public PpbConnection ppbConnection;
    }

    public class ServerPreferences
    {
        [XmlElement("panel-mode")]
        public PanelModeTypeEntity panelMode;

        [XmlElement("disable-mail-ui")]
        public CBoolean disableMailUi;

        /// <summary>
        /// Created with the preferences, so a disk-usage element is written whenever preferences
        /// are, even while includeAdmindumps is null.
        /// </summary>
        [XmlElement("disk-usage")]
        public DiskUsage diskUsage = new DiskUsage();
    }

    public class DiskUsage
    {
        [XmlElement("include-admindumps")]
        public EmptyTypeEntity includeAdmindumps;
    }

    public class SiteIsolation
    {
        /// <summary>The site isolation settings file, base64.</summary>
        [XmlElement("config")]
        public string config;
    }

    public class ControlsVisibility
    {
        [XmlElement("domain-registration-url")]
        public string domainRegistrationUrl;

        [XmlElement("domain-management-url")]
        public string domainManagementUrl;

        [XmlElement("cert-purchasing-url")]
        public string certPurchasingUrl;

        [XmlElement("mpc-portal-url")]
        public string mpcPortalUrl;
    }

    public class SystemIp
    {
        [XmlElement("ip")]
        public Ip ip;

        [XmlElement("ip-netmask")]
        public string ipNetmask;

        [XmlElement("ip-interface")]
        public string ipInterface;

        [XmlElement("ftps")]
        public CBoolean ftps;

        /// <summary>The hash of the certificate's private key that the address uses.</summary>
        [XmlElement("certificate")]
        public string certificate;
    }

    public class Ip
    {
        [XmlElement("ip-type")]
        public IpTypeEntity ipType;

        [XmlElement("ip-address")]
        public CIpAddress ipAddress;
    }

    public class AccountTemplates
    {
        [XmlElement("domain-template")]
        public Template[] domainTemplate;

        [XmlElement("client-template")]
        public Template[] clientTemplate;

        [XmlElement("reseller-template")]
        public Template[] resellerTemplate;
    }

    public class ApplicationVault
    {
        [XmlElement("sapp-packages-pool")]
        public SAppPackagesPool sappPackagesPool;
    }

    public class SAppPackagesPool
    {
        /// <summary>
        /// Packages appear as repeated sapp-package elements inside sapp-packages-pool; a null
        /// array still writes the pool element, empty.
        /// </summary>
        [XmlElement("sapp-package")]
        public SAppPackage[] sappPackage;
    }

    public class SAppPackage : DumpObject
    {
        [XmlElement("sapp-name")]
        public string sappName;

        [XmlElement("sapp-version")]
        public string sappVersion;

        [XmlElement("sapp-release")]
        public string sappRelease;

        [XmlElement("sapp-package-id")]
        public string sappPackageId;

        /// <summary>
        /// sapp-uploaded and sapp-visible are present-or-absent flags: an instance writes the empty
        /// element, and null omits it.
        /// </summary>
        [XmlElement("sapp-uploaded")]
        public EmptyTypeEntity sappUploaded;

        [XmlElement("sapp-visible")]
        public EmptyTypeEntity sappVisible;

        [XmlElement("sapp-settings")]
        public SAppPackageSettings settings;
    }

    public class SAppPackageSettings
    {
        [XmlElement("setting")]
        public List<SAppPackageSetting> setting;
    }

    public class SAppPackageSetting
    {
        [XmlElement("name")]
        public string name;

        /// <summary>
        /// A setting may carry several values, each written as its own value element after the
        /// name.
        /// </summary>
        [XmlElement("value")]
        public List<string> value;
    }
}
