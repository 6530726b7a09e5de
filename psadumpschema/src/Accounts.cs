/*
 * Describes the account side of a dump file for XmlSerializer: the migration-dump root with its
 * admin, resellers, clients and domains, plus users, roles, templates, subscriptions and
 * passwords. Each field becomes an attribute or an element according to its Xml attribute. A list
 * marked XmlArray is written inside one wrapper element, while a list or array marked XmlElement
 * is written as repeated elements with no wrapper. A null member is left out of the XML.
 * MigrationDump, Admin and Client also expose their users and roles through IUsersOwner and
 * IRolesOwner, so code can fill them without knowing the owner's type.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using psadumpschema.Types;

namespace psadumpschema
{
    /// <summary>A schema object that restricted (SMB) users can be dumped into.</summary>
    public interface IUsersOwner
    {
        /// <summary>
        /// On MigrationDump, Admin and Client, this property reads and writes the serialized users
        /// field itself, so assigning null here drops the users element from the XML.
        /// </summary>
        List<User> Users { get; set; }
    }

    /// <summary>A schema object that SMB roles can be dumped into.</summary>
    public interface IRolesOwner
    {
        /// <summary>
        /// The same holds for roles: the property and the roles field are one list.
        /// </summary>
        List<Role> Roles { get; set; }
    }

    /// <summary>The base of schema objects; as an element of its own it is an empty marker.</summary>
    public class DumpObject
    {
        /// <summary>The content files (cids) of the object, added by the dump agents' content builder.</summary>
        [XmlArray("content"), XmlArrayItem("cid")]
        public List<Cid> content;
    }

    /// <summary>A content item of a dumped object: files copied into the dump folder at path, or a
    /// part (referrer) of another object's content.</summary>
    public class Cid
    {
        /// <summary>
        /// Written as attributes of the cid element; path and referrer are left out while null.
        /// </summary>
        [XmlAttribute("type")]
        public CidType type;

        [XmlAttribute("path")]
        public string path;

        [XmlAttribute("referrer")]
        public string referrer;

        /// <summary>
        /// Starts empty, so a cid with no files gets no content-file elements; each string added
        /// becomes the text of one content-file element.
        /// </summary>
        [XmlElement("content-file")]
        public List<string> contentFile = new List<string>();
    }

    /// <summary>The root of a dump file.</summary>
    [XmlRoot("migration-dump")]
    public class MigrationDump : DumpObject, IUsersOwner, IRolesOwner
    {
        /// <summary>
        /// Attributes of the root element, left out while null.
        /// </summary>
        [XmlAttribute("dump-version")]
        public string dumpVersion;

        [XmlAttribute("dump-format")]
        public string dumpFormat;

        [XmlElement("admin")]
        public Admin admin;

        [XmlElement("server")]
        public Server server;

        /// <summary>
        /// Written as repeated reseller elements straight under migration-dump, with no wrapper,
        /// and an empty list writes nothing. The clients and domains lists below follow the same
        /// rule.
        /// </summary>
        [XmlElement("reseller")]
        public List<Reseller> resellers = new List<Reseller>();

        [XmlElement("client")]
        public List<Client> clients = new List<Client>();

        [XmlElement("domain")]
        public List<Domain> domains = new List<Domain>();

        /// <summary>
        /// Null by default, so no users element is written; an empty list would instead write an
        /// empty users element.
        /// </summary>
        [XmlArray("users"), XmlArrayItem("user")]
        public List<User> users;

        [XmlArray("roles"), XmlArrayItem("role")]
        public List<Role> roles;

        /// <summary>
        /// XmlIgnore keeps the serializer from writing the same list a second time under this
        /// property's name.
        /// </summary>
        [XmlIgnore]
        public List<User> Users { get { return users; } set { users = value; } }

        [XmlIgnore]
        public List<Role> Roles { get { return roles; } set { roles = value; } }
    }

    /// <summary>
    /// Written with the same users and roles pattern as the root. Name maps to the lowercase name
    /// attribute.
    /// </summary>
    public class Admin : DumpObject, IUsersOwner, IRolesOwner
    {
        [XmlAttribute("id")]
        public string id;

        [XmlAttribute("name")]
        public string Name;

        [XmlAttribute("external-id")]
        public string externalId;

        [XmlArray("users"), XmlArrayItem("user")]
        public List<User> users;

        [XmlArray("roles"), XmlArrayItem("role")]
        public List<Role> roles;

        [XmlIgnore]
        public List<User> Users { get { return users; } set { users = value; } }

        [XmlIgnore]
        public List<Role> Roles { get { return roles; } set { roles = value; } }
    }

    /// <summary>
    /// A client's domains are wrapped in one domains element, unlike the root's domain list. Its
    /// preferences object is created with it, so a preferences element is always written, empty
    /// when nothing is set.
    /// </summary>
    public class Client : DumpObject, IUsersOwner, IRolesOwner
    {
        [XmlAttribute("id")]
        public string id;

        [XmlAttribute("name")]
        public string name;

        [XmlAttribute("guid")]
        public string guid;

        [XmlAttribute("vendor-guid")]
        public string vendor_guid;

        [XmlAttribute("vendor-login")]
        public string vendor_login;

        [XmlAttribute("external-id")]
        public string externalId;

        [XmlElement("limits-and-permissions")]
        public LimitsAndPermissions limitsAndPermissions;

        [XmlArray("domains"), XmlArrayItem("domain")]
        public List<Domain> domains = new List<Domain>();

        [XmlElement("preferences")]
        public ClientPreferences preferences = new ClientPreferences();

        [XmlArray("users"), XmlArrayItem("user")]
        public List<User> users;

        [XmlArray("roles"), XmlArrayItem("role")]
        public List<Role> roles;

        [XmlIgnore]
        public List<User> Users { get { return users; } set { users = value; } }

        [XmlIgnore]
        public List<Role> Roles { get { return roles; } set { roles = value; } }

        /// <summary>
        /// XmlSerializer needs a parameterless constructor to create objects when it reads XML
        /// back; the same holds for the other classes here that also have a constructor with
        /// arguments.
        /// </summary>
        public Client() { }

        public Client(string name)
        {
            this.name = name;
        }
    }

    /// <summary>
    /// A reseller's own clients are written as repeated client elements directly inside the
    /// reseller element, next to the members inherited from Client, including its wrapped domains.
    /// </summary>
    public class Reseller : Client
    {
        [XmlElement("client")]
        public List<Client> clients = new List<Client>();

        public Reseller() { }

        public Reseller(string name) : base(name) { }
    }

    public class ClientPreferences
    {
        [XmlElement("subscription")]
        public Subscription subscription;

        /// <summary>
        /// Each template becomes its own domain-template or client-template element under
        /// preferences.
        /// </summary>
        [XmlElement("domain-template")]
        public Template[] domainTemplate;

        [XmlElement("client-template")]
        public Template[] clientTemplate;
    }

    public class Subscription
    {
        [XmlElement("locked")]
        public CBoolean locked;

        [XmlElement("synchronized")]
        public CBoolean synchronized;

        /// <summary>
        /// Each plan is a repeated plan element of the subscription; null writes none.
        /// </summary>
        [XmlElement("plan")]
        public List<Plan> plan;
    }

    /// <summary>A subscription's reference to a service plan (template) by its guid.</summary>
    public class Plan
    {
        [XmlAttribute("quantity")]
        public string quantity;

        [XmlAttribute("plan-guid")]
        public string planGuid;

        [XmlElement("is-addon")]
        public CBoolean is_addon;

        public Plan() { }

        /// <summary>
        /// The quantity is kept as text and written unchanged into the quantity attribute.
        /// </summary>
        public Plan(string quantity, string planGuid)
        {
            this.quantity = quantity;
            this.planGuid = planGuid;
        }
    }

    public class Template
    {
        [XmlAttribute("id")]
        public string id;

        [XmlAttribute("type")]
        public TemplateType type;

        [XmlAttribute("name")]
        public string name;

        [XmlAttribute("guid")]
        public string guid;

        [XmlAttribute("external-id")]
        public string externalId;

        /// <summary>
        /// Each item is a repeated item element of the template, with a name element and a value
        /// element inside.
        /// </summary>
        [XmlElement("item")]
        public List<TemplateItem> item;

        public Template() { }

        public Template(string id, TemplateType type)
        {
            this.id = id;
            this.type = type;
        }
    }

    public class TemplateItem
    {
        [XmlElement("name")]
        public TemplateItemNameEntity name;

        [XmlElement("value")]
        public string value;

        public TemplateItem() { }

        public TemplateItem(string value)
        {
            this.value = value;
        }
    }

    /// <summary>
    /// The attributes hold the user's identity and contact data. The nested elements (date, flags,
    /// limits, properties, preferences) stay null until set and are then written as child elements.
    /// </summary>
    public class User : DumpObject
    {
        [XmlAttribute("name")]
        public string name;

        [XmlAttribute("id")]
        public string id;

        [XmlAttribute("guid")]
        public string guid;

        [XmlAttribute("contact")]
        public string contact;

        [XmlAttribute("email")]
        public string email;

        [XmlAttribute("external-id")]
        public string externalId;

        [XmlAttribute("file-sharing-id")]
        public string fileSharingId;

        [XmlAttribute("subscription-name")]
        public string subscriptionName;

        [XmlElement("cr-date")]
        public CDate crDate;

        [XmlElement("is-built-in")]
        public CBoolean isBuiltIn;

        [XmlElement("is-domain-admin")]
        public CBoolean isDomainAdmin;

        [XmlElement("external-email")]
        public CBoolean externalEmail;

        [XmlElement("limits-and-permissions")]
        public UserLimitsAndPermissions limitsAndPermissions;

        [XmlElement("properties")]
        public UserProperties properties;

        [XmlElement("preferences")]
        public UserPreferences preferences;

        public User() { }

        public User(string name)
        {
            this.name = name;
        }
    }

    public class UserLimitsAndPermissions
    {
        /// <summary>
        /// The role reference is written as the text of a role-ref element.
        /// </summary>
        [XmlElement("role-ref")]
        public string roleRef;
    }

    public class UserProperties
    {
        [XmlElement("password")]
        public Password password;

        [XmlElement("status")]
        public Status status;
    }

    public class UserPreferences
    {
        /// <summary>
        /// Each entry becomes a pinfo element, with its name as the attribute and its value as the
        /// text.
        /// </summary>
        [XmlElement("pinfo")]
        public PInfo[] pinfo;
    }

    public class Password
    {
        [XmlElement("type")]
        public PasswordTypeEntity type;

        [XmlElement("encoding")]
        public EncodingEntity encoding;

        /// <summary>
        /// The password value is written as element text, beside its type and encoding elements.
        /// </summary>
        [XmlElement("value")]
        public string value;

        public Password() { }

        public Password(string value)
        {
            this.value = value;
        }
    }

    /// <summary>An object's state: enabled, or disabled by one or more parties.</summary>
    public class Status
    {
        /// <summary>
        /// A DumpObject with null content is written as an empty enabled element; a null reference
        /// writes no enabled element at all.
        /// </summary>
        [XmlElement("enabled")]
        public DumpObject enabled;

        /// <summary>
        /// Each disabling party is a repeated disabled-by element carrying its own name.
        /// </summary>
        [XmlElement("disabled-by")]
        public DisabledBy[] disabledBy;
    }

    public class DisabledBy
    {
        [XmlElement("name")]
        public DisabledByNameEntity name;
    }

    /// <summary>A personal information (contact) item.</summary>
    public class PInfo
    {
        [XmlAttribute("name")]
        public PInfoName name;

        /// <summary>
        /// XmlText makes the value the element's text, so PInfo(n, "v") writes v between the pinfo
        /// tags, with n in the name attribute.
        /// </summary>
        [XmlText]
        public string value;

        public PInfo() { }

        public PInfo(PInfoName name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    /// <summary>
    /// Roles share the DumpObject base, so they can also carry content cids.
    /// </summary>
    public class Role : DumpObject
    {
        [XmlAttribute("id")]
        public string id;

        [XmlAttribute("name")]
        public string name;

        [XmlElement("is-built-in")]
        public CBoolean isBuiltIn;

        [XmlElement("limits-and-permissions")]
        public RoleLimitsAndPermissions limitsAndPermissions;

        public Role() { }

        public Role(string id, string name)
        {
            this.id = id;
            this.name = name;
        }
    }

    public class RoleLimitsAndPermissions
    {
        /// <summary>
        /// Each permission is a repeated permission element, with its name as an attribute and its
        /// flag as a value element.
        /// </summary>
        [XmlElement("permission")]
        public List<RolePermission> permission;
    }

    public class RolePermission
    {
        [XmlAttribute("name")]
        public string name;

        [XmlElement("value")]
        public CBoolean value;

        public RolePermission() { }

        public RolePermission(string name, CBoolean value)
        {
            this.name = name;
            this.value = value;
        }
    }
}
