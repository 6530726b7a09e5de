using System.Xml.Serialization;

namespace psadumpschema.Types
{
    public enum Encoding
    {
        [XmlEnum("plain")] VALUE_PLAIN,
        [XmlEnum("base64")] VALUE_BASE64
    }

    public enum PasswordType
    {
        [XmlEnum("plain")] VALUE_PLAIN,
        [XmlEnum("encrypted")] VALUE_ENCRYPTED
    }

    public enum DisabledByName
    {
        [XmlEnum("admin")] VALUE_ADMIN,
        [XmlEnum("other")] VALUE_OTHER
    }

    public enum PInfoName
    {
        [XmlEnum("company")] VALUE_COMPANY,
        [XmlEnum("phone")] VALUE_PHONE,
        [XmlEnum("fax")] VALUE_FAX,
        [XmlEnum("address")] VALUE_ADDRESS,
        [XmlEnum("city")] VALUE_CITY,
        [XmlEnum("state")] VALUE_STATE,
        [XmlEnum("zip")] VALUE_ZIP,
        [XmlEnum("country")] VALUE_COUNTRY
    }

    public enum PanelModeType
    {
        basic,
        power_user
    }

    public enum IpType
    {
        shared,
        exclusive
    }

    /// <summary>The services whose IP addresses the panel keeps in DomainServices (the value is the lower-cased name).</summary>
    public enum ServiceType
    {
        web,
        mail,
        maillist,
        tomcat,
        forwarding
    }

    public enum SubdomainHostingType
    {
        [XmlEnum("native")] HOST_NATIVE
    }

    /// <summary>The kind of a content file (cid) in the dump.</summary>
    public enum CidType
    {
        [XmlEnum("root")] VALUE_ROOT,
        [XmlEnum("phosting")] VALUE_PHOSTING250,
        [XmlEnum("server")] VALUE_SERVER40,
        sappPackageContent,
        drilldown_conf,
        fileSharingContent,
        sapp_apsc,
        sapp_package_archive
    }

    /// <summary>Limit names as the panel's limits table holds them.</summary>
    public enum LimitName
    {
        disk_space,
        max_traffic,
        max_dom,
        max_subdom,
        max_db,
        max_mn,
        max_maillists,
        expiration,
        max_box,
        mboxquota,
        web_users
    }

    /// <summary>Permission names as the panel's Permissions table holds them.</summary>
    public enum PermissionName
    {
        create_domains,
        manage_phosting,
        manage_dns,
        manage_subdomains,
        manage_quota,
        cgi,
        spellChecker,
        webUsers,
        webUsersGrp,
        manageCSharedSSL
    }

    /// <summary>Template types as the panel's Templates table holds them.</summary>
    public enum TemplateType
    {
        domain_template,
        domain_addon,
        client_template,
        reseller_template
    }

    /// <summary>Template item names as the panel's TmplData table holds them.</summary>
    public enum TemplateItemName
    {
        cgi,
        max_box,
        mboxquota,
        webuser,
        sp_dir_existence,
        webuser_grp,
        std_fail_cgi,
        manage_c_shared_ssl,
        h323_traffic,
        web_users,
        max_wu,
        bandwidth,
        hard_quota,
        overuse,
        expiration,
        webmail,
        shell,
        File_zilla,
        cp_modules,
        domain_statistics
    }
}
