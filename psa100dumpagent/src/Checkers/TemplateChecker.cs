/*
 * Decides which template items may be dumped: it throws a SilentException for a forbidden pair of
 * template type and item name, and returns normally otherwise. The checks run from broad to
 * narrow. First comes a set of items banned for every template type, then bandwidth and hard_quota
 * for domain templates and add-ons, then a further set banned only for domain add-ons.
 * TemplateDumper reaches CheckItemName through checkTemplateItemNameAllowed.
 */
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa100dumpagent.Checkers
{
    public class TemplateChecker
    {
        public virtual void CheckItemName(TemplateType type, TemplateItemName name)
        {
            switch (name)
            {
                case TemplateItemName.cgi:
                case TemplateItemName.max_box:
                case TemplateItemName.mboxquota:
                case TemplateItemName.webuser: 
                case TemplateItemName.sp_dir_existence:
                case TemplateItemName.webuser_grp:
                case TemplateItemName.std_fail_cgi:
                case TemplateItemName.manage_c_shared_ssl:
                case TemplateItemName.h323_traffic:
                case TemplateItemName.web_users:
                case TemplateItemName.max_wu:
                    throw new SilentException(string.Format("Template item '{0}' is not allowed to backup", name));
            }
            // Example: bandwidth on a domain_template throws here, while bandwidth on any other
            // template type passes.
            if (type == TemplateType.domain_addon || type == TemplateType.domain_template)
            {
                switch (name)
                {
                    case TemplateItemName.bandwidth:
                    case TemplateItemName.hard_quota:
                        throw new SilentException(string.Format("Template item '{0}' is not allowed to backup for domain template", name));
                }
            }
            // Add-ons are restricted further. For example, shell passes for a domain_template but
            // throws for a domain_addon.
            if (type == TemplateType.domain_addon)
            {
                switch (name)
                {
                    case TemplateItemName.overuse:
                    case TemplateItemName.expiration:
                    case TemplateItemName.webmail:
                    case TemplateItemName.shell:
                    case TemplateItemName.File_zilla:
                    case TemplateItemName.cp_modules:
                    case TemplateItemName.domain_statistics:                    
                        throw new SilentException(string.Format("Template item '{0}' is not allowed to backup for domain_addon template", name)); 
                    default:
                        break;
                }
            }
        }
    }
}
