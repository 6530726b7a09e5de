/*
 * Describes the site side of a dump file for XmlSerializer: Site and its webspace subclass Domain,
 * physical hosting with subdomains, web and FTP users, forwarding, mail, mailing lists and Java
 * hosting. A Domain's hosting is a DomainPhosting, which nests the webspace's other sites inside a
 * sites element. Domain reaches it through a typed property, while the XML still comes from the
 * phosting field declared by Site; XmlInclude on Phosting lets the serializer accept the derived
 * type there. Site creates its preferences, properties and limits objects up front, and the
 * service members stay null, left out of the XML until set.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using psadumpschema.Types;

namespace psadumpschema
{
    /// <summary>A site: a domain of its own, or a site of a webspace (Domain).</summary>
    public class Site : DumpObject
    {
        /// <summary>
        /// The site's identity, written as attributes of its element and left out while null.
        /// </summary>
        [XmlAttribute("id")]
        public string id;

        [XmlAttribute("name")]
        public string name;

        [XmlAttribute("asc-name")]
        public string ascName;

        [XmlAttribute("guid")]
        public string guid;

        [XmlAttribute("owner-guid")]
        public string ownerGuid;

        [XmlAttribute("owner-name")]
        public string ownerName;

        [XmlAttribute("vendor-guid")]
        public string vendor_guid;

        [XmlAttribute("vendor-login")]
        public string vendor_login;

        [XmlAttribute("external-id")]
        public string externalId;

        /// <summary>
        /// Created with the site, so these three elements are always written and dumpers can fill
        /// their members directly.
        /// </summary>
        [XmlElement("preferences")]
        public SitePreferences preferences = new SitePreferences();

        [XmlElement("properties")]
        public SiteProperties properties = new SiteProperties();

        [XmlElement("limits-and-permissions")]
        public LimitsAndPermissions limitsAndPermissions = new LimitsAndPermissions();

        /// <summary>
        /// This and the service members below start null and add no element until a dumper sets
        /// them.
        /// </summary>
        [XmlElement("mailsystem")]
        public Mailsystem mailsystem;

        [XmlElement("maillists")]
        public MailLists maillists;

        [XmlElement("tomcat")]
        public Tomcat tomcat;

        /// <summary>
        /// XmlElement on an array writes one databases element per database, with no shared
        /// wrapper.
        /// </summary>
        [XmlElement("databases")]
        public Database[] databases;

        [XmlElement("phosting")]
        public Phosting phosting;

        /// <summary>
        /// Standard and frame forwarding share the Forwarding type and differ only in element name.
        /// </summary>
        [XmlElement("shosting")]
        public Forwarding shostingObject;

        [XmlElement("fhosting")]
        public Forwarding fhostingObject;

        /// <summary>The schema object that holds this one in the dump (not written).</summary>
        [XmlIgnore]
        public object ParentInSchema;

        public Site() { }

        /// <summary>
        /// Sets only the identity; the nested objects keep their defaults.
        /// </summary>
        public Site(string id, string name, string ascName, string guid)
        {
            this.id = id;
            this.name = name;
            this.ascName = ascName;
            this.guid = guid;
        }
    }

    /// <summary>A subscription's domain (webspace); its hosting holds the webspace's other sites.</summary>
    public class Domain : Site
    {
        /// <summary>
        /// This property hides Site's field, and XmlIgnore makes the serializer write only the base
        /// phosting field. The getter casts, so it returns null when there is no hosting and throws
        /// InvalidCastException if a plain Phosting was stored through a Site-typed reference.
        /// </summary>
        [XmlIgnore]
        public new DomainPhosting phosting
        {
            get { return (DomainPhosting)base.phosting; }
            set { base.phosting = value; }
        }

        public Domain() { }

        public Domain(string id, string name, string ascName, string guid) : base(id, name, ascName, guid) { }
    }

    public class SitePreferences
    {
        [XmlElement("subscription")]
        public Subscription subscription;

        [XmlElement("unity-mobile-integration")]
        public DomainUnityMobileIntegration unityMobileIntegration;
    }

    public class SiteProperties
    {
        [XmlElement("ip")]
        public List<Ip> ip;

        [XmlElement("status")]
        public Status status;

        [XmlElement("webspace-status")]
        public Status webspaceStatus;
    }

    public class LimitsAndPermissions
    {
        [XmlElement("limit")]
        public Limit[] limit;

        [XmlElement("permission")]
        public Permission[] permission;
    }

    public class Limit
    {
        [XmlAttribute("name")]
        public LimitName name;

        /// <summary>
        /// The value is the element's text, so Limit(n, "10") writes 10 between the limit tags.
        /// </summary>
        [XmlText]
        public string value;

        public Limit() { }

        public Limit(LimitName name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public class Permission
    {
        [XmlAttribute("name")]
        public PermissionName name;

        [XmlElement("value")]
        public CBoolean value;

        public Permission() { }

        public Permission(PermissionName name, CBoolean value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public class DomainUnityMobileIntegration
    {
        [XmlElement("site")]
        public List<UnityMobileSite> sites;
    }

    public class UnityMobileSite
    {
        [XmlAttribute("dns-target")]
        public string dnsTarget;

        [XmlAttribute("key")]
        public string key;

        [XmlAttribute("prefix")]
        public string prefix;
    }

    /// <summary>Standard or frame forwarding of a domain or site.</summary>
    public class Forwarding
    {
        /// <summary>
        /// The target is written as the text of a url element.
        /// </summary>
        [XmlElement("url")]
        public string url;

        [XmlElement("properties")]
        public Properties properties;

        public class Properties
        {
            [XmlElement("ip")]
            public List<Ip> ip;
        }
    }

    /// <summary>
    /// Without XmlInclude the serializer would refuse a DomainPhosting held in a Phosting-typed
    /// field; with it, the derived type can be written there.
    /// </summary>
    [XmlInclude(typeof(DomainPhosting))]
    public class Phosting : DumpObject
    {
        [XmlAttribute("www-root")]
        public string wwwRoot;

        [XmlAttribute("site-builder-site-id")]
        public string siteBuilderSiteId;

        [XmlElement("preferences")]
        public PhostingPreferences preferences;

        [XmlElement("properties")]
        public PhostingProperties properties;

        [XmlElement("applications")]
        public PhostingApplications applications;

        /// <summary>
        /// Web and FTP users are written as repeated webusers and ftpusers elements, one per user.
        /// </summary>
        [XmlElement("webusers")]
        public WebUser[] webusers;

        [XmlElement("ftpusers")]
        public FtpUser[] ftpusers;

        [XmlElement("subdomains")]
        public Subdomains subdomains;
    }

    public class DomainPhosting : Phosting
    {
        /// <summary>
        /// Written as one sites element that holds a site element for each other site of the
        /// webspace.
        /// </summary>
        [XmlElement("sites")]
        public Sites sites;
    }

    public class Sites
    {
        [XmlElement("site")]
        public Site[] site;
    }

    public class PhostingPreferences
    {
        [XmlElement("sysuser")]
        public SysUser sysuser;
    }

    public class PhostingProperties
    {
        [XmlElement("ip")]
        public List<Ip> ip;
    }

    public class PhostingApplications
    {
        [XmlElement("sapp-installed")]
        public SappInstalled[] sappInstalled;
    }

    public class Subdomains
    {
        [XmlElement("subdomain")]
        public Subdomain[] subdomain;
    }

    /// <summary>
    /// Name, guid and www-root are attributes. Hosting type, system user, flags and applications
    /// are child elements, each left out while null.
    /// </summary>
    public class Subdomain : DumpObject
    {
        [XmlElement("hosting-type")]
        public SubdomainHostingTypeEntity hostingType;

        [XmlElement("sysuser")]
        public SysUser sysuser;

        [XmlAttribute("name")]
        public string name;

        [XmlAttribute("guid")]
        public string guid;

        [XmlAttribute("www-root")]
        public string wwwRoot;

        [XmlElement("https")]
        public CBoolean https;

        [XmlElement("fp")]
        public CBoolean fp;

        [XmlElement("fpssl")]
        public CBoolean fpssl;

        [XmlElement("fpauth")]
        public CBoolean fpauth;

        [XmlElement("applications")]
        public PhostingApplications applications;
    }

    public class SysUser
    {
        [XmlAttribute("name")]
        public string name;
    }

    public class WebUser
    {
        [XmlAttribute("name")]
        public string name;
    }

    public class FtpUser
    {
        [XmlAttribute("name")]
        public string name;
    }

    /// <summary>A domain's or site's Site Builder settings.</summary>
    public class SbDomain
    {
    }

    /// <summary>A reseller's or client's Site Builder account.</summary>
    public class SbReseller
    {
    }

    /// <summary>An account's site application pool item.</summary>
    public class SAppItem
    {
    }

    /// <summary>The properties of a domain service (mailing lists, Java hosting).</summary>
    public class DomainServiceProperties
    {
        /// <summary>
        /// Shared by the mail system, mailing lists and Java hosting; each address is a repeated ip
        /// element.
        /// </summary>
        [XmlElement("ip")]
        public List<Ip> ip;

        [XmlElement("status")]
        public Status status;
    }

    public class Mailsystem
    {
        [XmlElement("properties")]
        public MailsystemProperties properties;

        [XmlElement("mailuser")]
        public List<MailUser> mailusers;
    }

    /// <summary>
    /// Adds no members, so it writes the same XML as its base, under mailsystem.
    /// </summary>
    public class MailsystemProperties : DomainServiceProperties
    {
    }

    public class MailLists
    {
        [XmlElement("properties")]
        public DomainServiceProperties properties;

        [XmlElement("status")]
        public Status status;
    }

    public class Tomcat
    {
        [XmlElement("properties")]
        public DomainServiceProperties properties;

        [XmlElement("status")]
        public Status status;
    }

    public class MailUser
    {
        [XmlAttribute("id")]
        public string id;

        [XmlAttribute("name")]
        public string name;

        [XmlAttribute("user-guid")]
        public string userGuid;

        [XmlElement("forwarding-enabled")]
        public CBoolean forwardingEnabled;

        /// <summary>
        /// Created with the mail user, so a preferences element is always written.
        /// </summary>
        [XmlElement("preferences")]
        public MailUserPreferences preferences = new MailUserPreferences();
    }

    public class MailUserPreferences
    {
        /// <summary>
        /// Each string becomes the text of one forwarding element.
        /// </summary>
        [XmlElement("forwarding")]
        public string[] forwarding;

        [XmlElement("autoresponders")]
        public MailAutoresponders autoresponders;
    }

    public class MailAutoresponders
    {
        [XmlElement("autoresponder")]
        public MailAutoresponder[] autoresponder;
    }

    public class MailAutoresponder
    {
        /// <summary>
        /// The name and content type are attributes of each autoresponder element.
        /// </summary>
        [XmlAttribute("name")]
        public string name;

        [XmlAttribute("content-type")]
        public string contentType;
    }
}
