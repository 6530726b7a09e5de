/*
 * Dumps service plans from the Templates table. Domain templates and domain add-ons owned by one
 * owner are combined, and each row becomes a Template with its id, name, uuid and optional
 * external id. Item names are screened by a TemplateChecker created once in the constructor. The
 * overuse_suspend, overuse_block and overuse_notify items are merged into one overuse item with a
 * not_suspend value when blocking is chosen without suspension.
 */
using psadumpagent;
using psadumpschema;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using System.Collections.Generic;
using System;
using psadumpschema.Types;

namespace psa100dumpagent.Dumpers
{
    public class TemplateDumper : psa9dumpagent.Dumpers.TemplateDumper
    {
        private Checkers.TemplateChecker m_templateChecker;

        public TemplateDumper(Psa9DumpAgent dumpAgent) 
            : base(dumpAgent) 
        {
            // createTemplateChecker is virtual, so a subclass's checker is the one used by
            // checkTemplateItemNameAllowed.
            m_templateChecker = createTemplateChecker();
        }

        protected virtual Checkers.TemplateChecker createTemplateChecker()
        {
            return new Checkers.TemplateChecker();
        }

        public override Template[] getDomainTemplates(string templatesId)
        {
            List<Template> templates = new List<Template>();                
            // Domain templates come first, then add-ons, in one array.
            templates.AddRange(getTemplates(TemplateType.domain_template, templatesId));
            templates.AddRange(getTemplates(TemplateType.domain_addon, templatesId));
            return templates.ToArray();
        }

        protected override List<Template> createTemplates(TemplateType templateType, string templatesId)
        {
            List<Template> templates = new List<Template>();   
            
            using (PSASQLRecordSet rs = Db.query("SELECT `id`, `name`, `uuid`, `type`, external_id FROM `Templates` WHERE `owner_id` = ? AND `type` = '?'",
                templatesId, templateType))
            {                    
                while (rs.next())
                {                        
                    try
                    {
                        // A row that fails to convert is logged and skipped, and the other
                        // templates are still returned.
                        Template template = new Template(rs["id"], templateType);                        
                        template.name = rs["name"];
                        template.guid = rs["uuid"];

                        // externalId is only set when the column is non-empty, so empty values
                        // leave it unset.
                        if(! String.IsNullOrEmpty(rs["external_id"]))
                            template.externalId = rs["external_id"]; //store for ID preservation to restore APS packages after migration

                        templates.Add(template);
                    }
                    catch (System.Exception ex)
                    {
                        DumpEnv.addWarning(string.Format("Could no backup {2} template '{0}' with id '{1}'", rs["name"], rs["id"], templateType), ex.Message);
                    }
                }
            }
            return templates;
        }

        protected override void checkTemplateItemNameAllowed(TemplateType type, TemplateItemName name)
        {
            m_templateChecker.CheckItemName(type, name);
        }

        protected override TemplateItem getOveruseItem(TemplateType type, Dictionary<string, string> templateItemsData)
        {
            if (templateItemsData.ContainsKey("overuse_suspend"))
            {
                TemplateItem item;
                try
                {
                    // Comparisons ignore case: overuse_suspend "False" with overuse_block "TRUE"
                    // takes this branch and yields not_suspend, or not_suspend_notify when
                    // overuse_notify is also true.
                    if (String.Compare(templateItemsData["overuse_suspend"], Boolean.FalseString, true) == 0
                        && templateItemsData.ContainsKey("overuse_block")
                        && String.Compare(templateItemsData["overuse_block"], Boolean.TrueString, true) == 0)
                    {
                        // this flag indicates whether a policy Suspend or Block was selected
                        try
                        {
                            // A forbidden overuse item, such as on a domain_addon, throws here.
                            // The catch logs a warning and returns null, so no overuse item is
                            // dumped.
                            checkTemplateItemNameAllowed(type, TemplateItemName.overuse);

                            if(templateItemsData.ContainsKey("overuse_notify") && String.Compare(templateItemsData["overuse_notify"], Boolean.TrueString, true) == 0)
                                item = new TemplateItem("not_suspend_notify");
                            else
                                item = new TemplateItem("not_suspend");  

                            item.name = new TemplateItemNameEntity(TemplateItemName.overuse);

                            return item;
                        }
                        catch (System.Exception ex)
                        {
                            DumpEnv.addWarning("Could no backup overuse template item'");
                            DumpEnv.ignoreException(ex);
                            return null;
                        }
                    }
                    else
                    {
                        // Any other combination, for example overuse_suspend true, falls back to
                        // the base logic with the keys still present.
                        return base.getOveruseItem(type, templateItemsData);
                    }
                }
                finally
                {
                    // The finally block removes all three keys on every return path, including the
                    // base call, so the caller's dictionary no longer holds them whichever branch
                    // returned.
                    templateItemsData.Remove("overuse_suspend");
                    templateItemsData.Remove("overuse_block");
                    templateItemsData.Remove("overuse_notify");
                }
            }
            else
            {
                // Without overuse_suspend, the keys are left in place and the base decides.
                return base.getOveruseItem(type, templateItemsData);
            }
        }
    }
}
