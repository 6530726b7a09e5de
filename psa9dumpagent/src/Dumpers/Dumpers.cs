/*
 * The panel 9 dumpers: templates (Templates/TmplData), overuse policy, mail users (mail, mn_param,
 * mail_redir, mail_resp), and the factory that a version's agent replaces to give its own dumpers.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent.Dumpers
{
    /// <summary>
    /// Common base of the panel 9 dumpers. It keeps the agent and its content builder and hands the
    /// agent's DumpEnv to the shared base.
    /// </summary>
    public abstract class Dumper : psadumpagent.Dumpers.Dumper
    {
        protected readonly Psa9DumpAgent m_dumpAgent;
        protected readonly VHostContentBuilder m_contentBuilder;

        protected Dumper(Psa9DumpAgent dumpAgent) : base(dumpAgent.DumpEnv)
        {
            m_dumpAgent = dumpAgent;
            // The content builder is read from the agent once, at construction.
            m_contentBuilder = dumpAgent.ContentBuilder;
        }

        public Psa9DumpAgent DumpAgent { get { return m_dumpAgent; } }
    }

    /// <summary>
    /// Template and overuse dumpers are created on first access and then reused. A mail dumper is
    /// bound to one domain, so a new one is made on each call. Subclasses change the dumpers by
    /// overriding the create methods.
    /// </summary>
    public class DumpersFactory
    {
        protected readonly Psa9DumpAgent m_dumpAgent;
        private TemplateDumper m_templateDumper;
        private OverusePolicyDumper m_overusePolicyDumper;

        public DumpersFactory(Psa9DumpAgent dumpAgent)
        {
            m_dumpAgent = dumpAgent;
        }

        public TemplateDumper TemplateDumper
        {
            get
            {
                // Created through the virtual createTemplateDumper, so a subclass's dumper is the
                // one that gets cached.
                if (m_templateDumper == null)
                    m_templateDumper = createTemplateDumper();
                return m_templateDumper;
            }
        }

        public OverusePolicyDumper OverusePolicyDumper
        {
            get
            {
                if (m_overusePolicyDumper == null)
                    m_overusePolicyDumper = createOverusePolicyDumper();
                return m_overusePolicyDumper;
            }
        }

        protected virtual TemplateDumper createTemplateDumper()
        {
            return new TemplateDumper(m_dumpAgent);
        }

        protected virtual OverusePolicyDumper createOverusePolicyDumper()
        {
            return new OverusePolicyDumper(m_dumpAgent);
        }

        public virtual MailDumper CreateMailDumper(Site domain)
        {
            return new MailDumper(m_dumpAgent, domain);
        }
    }

    /// <summary>Overuse policy of an account or domain from its parameters (OveruseBlock, OveruseNotify).</summary>
    public class OverusePolicyDumper : Dumper
    {
        public OverusePolicyDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent) { }

        public virtual string getOverusePolicy(IDictionary<string, string> parameters)
        {
            // Block takes precedence over notify: with both set to "true" the result is "block".
            // Values are compared exactly, so "True" counts as not set, and with neither flag the
            // result is "normal".
            if (parameters.ContainsKey("OveruseBlock") && parameters["OveruseBlock"] == "true")
                return "block";
            if (parameters.ContainsKey("OveruseNotify") && parameters["OveruseNotify"] == "true")
                return "notify";
            return "normal";
        }
    }

    /// <summary>The templates (service plans) that an account owns, with their items; a version's checker may refuse items.</summary>
    public class TemplateDumper : Dumper
    {
        public TemplateDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent) { }

        public virtual Template[] getDomainTemplates(string templatesId)
        {
            // The three public getters differ only in the template type they pass to getTemplates.
            return getTemplates(TemplateType.domain_template, templatesId).ToArray();
        }

        public virtual Template[] getClientTemplates(string templatesId)
        {
            return getTemplates(TemplateType.client_template, templatesId).ToArray();
        }

        public virtual Template[] getResellerTemplates(string templatesId)
        {
            return getTemplates(TemplateType.reseller_template, templatesId).ToArray();
        }

        protected List<Template> getTemplates(TemplateType templateType, string templatesId)
        {
            List<Template> templates = createTemplates(templateType, templatesId);
            // Each template's items are loaded by a separate TmplData query.
            foreach (Template template in templates)
                template.item = getTemplateItems(templateType, template.id);
            return templates;
        }

        protected virtual List<Template> createTemplates(TemplateType templateType, string templatesId)
        {
            List<Template> templates = new List<Template>();
            // templatesId is matched against the owner id, and only templates of the requested
            // type are returned.
            using (PSASQLRecordSet rs = Db.query("SELECT `id`, `name`, `uuid` FROM `Templates` WHERE `owner_id` = ? AND `type` = '?'", templatesId, templateType))
            {
                while (rs.next())
                {
                    Template template = new Template(rs["id"], templateType);
                    template.name = rs["name"];
                    template.guid = rs["uuid"];
                    templates.Add(template);
                }
            }
            return templates;
        }

        private List<TemplateItem> getTemplateItems(TemplateType type, string templateId)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            using (PSASQLRecordSet rs = Db.query("SELECT `element`, `value` FROM `TmplData` WHERE `tmpl_id` = ?", templateId))
            {
                while (rs.next())
                    data[rs["element"]] = rs["value"];
            }
            List<TemplateItem> items = new List<TemplateItem>();
            // Overuse is handled first and removed from data, so it comes first in the list and is
            // not seen again in the loop below.
            TemplateItem overuse = getOveruseItem(type, data);
            if (overuse != null)
                items.Add(overuse);
            foreach (KeyValuePair<string, string> element in data)
            {
                TemplateItemName name;
                try
                {
                    // Elements whose name is not a TemplateItemName member are skipped with a
                    // debug message, not dumped.
                    name = (TemplateItemName)Enum.Parse(typeof(TemplateItemName), element.Key);
                }
                catch (ArgumentException)
                {
                    DumpEnv.addDebug(string.Format("Unknown template item '{0}' is not backed up", element.Key));
                    continue;
                }
                try
                {
                    // A version's checker refuses an item by throwing SilentException; the message
                    // goes to the debug log and the item is skipped. This base allows all items.
                    checkTemplateItemNameAllowed(type, name);
                }
                catch (SilentException ex)
                {
                    DumpEnv.addDebug(ex.Message);
                    continue;
                }
                TemplateItem item = new TemplateItem(element.Value);
                item.name = new TemplateItemNameEntity(name);
                items.Add(item);
            }
            return items;
        }

        protected virtual void checkTemplateItemNameAllowed(TemplateType type, TemplateItemName name)
        {
        }

        /// <summary>The overuse item of a template; its element is taken out of the items' data.</summary>
        protected virtual TemplateItem getOveruseItem(TemplateType type, Dictionary<string, string> templateItemsData)
        {
            string value;
            if (!templateItemsData.TryGetValue("overuse", out value))
                return null;
            // Removed before the check, so a refused overuse element is not dumped as an ordinary
            // item either.
            templateItemsData.Remove("overuse");
            try
            {
                checkTemplateItemNameAllowed(type, TemplateItemName.overuse);
            }
            catch (SilentException ex)
            {
                DumpEnv.addDebug(ex.Message);
                return null;
            }
            TemplateItem item = new TemplateItem(value);
            item.name = new TemplateItemNameEntity(TemplateItemName.overuse);
            return item;
        }
    }

    /// <summary>The mail users of one domain, with forwarding, mail group members and autoresponders.</summary>
    public class MailDumper : Dumper
    {
        private readonly Site m_domain;

        public MailDumper(Psa9DumpAgent dumpAgent, Site domain) : base(dumpAgent)
        {
            m_domain = domain;
        }

        public Site Domain { get { return m_domain; } }

        /// <summary>
        /// Builds one MailUser per mail row of the domain, in id order. If any step throws, a
        /// warning is logged and only that user is left out.
        /// </summary>
        public virtual List<MailUser> dumpMailUsers()
        {
            List<MailUser> res = new List<MailUser>();
            using (PSASQLRecordSet rs = Db.query("SELECT * FROM `mail` WHERE `dom_id` = ? ORDER BY `id`", m_domain.id))
            {
                while (rs.next())
                {
                    MailUser mailUser = new MailUser();
                    mailUser.id = rs["id"];
                    mailUser.name = rs["mail_name"];
                    try
                    {
                        Dictionary<string, string> mailParams = getMailParams(mailUser.id);
                        dumpMailUserGuiSettings(mailUser, mailParams);
                        // Redirect must run before the mail group, because dumpMailGroup prepends
                        // the forwarding address already set here.
                        dumpMailRedirect(rs, mailUser);
                        dumpMailUserPermissions(rs["perm_id"], mailUser, mailParams);
                        dumpMailGroup(rs, mailUser);
                        dumpAutoresponders(mailUser, rs);
                        // A user is added only after every step has succeeded.
                        res.Add(mailUser);
                    }
                    catch (Exception ex)
                    {
                        DumpEnv.addWarning(string.Format("Cannot backup mail user '{0}@{1}'", mailUser.name, m_domain.name), ex.Message);
                    }
                }
            }
            return res;
        }

        private Dictionary<string, string> getMailParams(string mailId)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();
            using (PSASQLRecordSet rs = Db.query("SELECT `param`, `val` FROM `mn_param` WHERE `mn_id` = ?", mailId))
            {
                while (rs.next())
                    res[rs["param"]] = rs["val"];
            }
            return res;
        }

        protected virtual void dumpMailUserGuiSettings(MailUser mailUser, Dictionary<string, string> mailParams)
        {
        }

        protected virtual void dumpMailUserPermissions(string permId, MailUser mailUser, Dictionary<string, string> mailParams)
        {
        }

        /// <summary>The redirect address of a mail user with redirect on becomes its forwarding.</summary>
        protected virtual void dumpMailRedirect(PSASQLRecordSet rs, MailUser mailUser)
        {
            // Forwarding is set only when redirect is exactly "true" and the address is non-empty.
            if (rs["redirect"] == "true" && !string.IsNullOrEmpty(rs["redir_addr"]))
                mailUser.preferences.forwarding = new string[] { rs["redir_addr"] };
        }

        protected virtual void dumpMailGroup(PSASQLRecordSet rs, MailUser mailUser)
        {
            if (rs["mail_group"] != "true")
                return;
            mailUser.forwardingEnabled = new CBoolean(true);
            List<string> members = getMailGroupMembers(mailUser);
            // Example: redirect to a@x and group members b@x and c@x give forwarding [a@x, b@x,
            // c@x].
            if (mailUser.preferences.forwarding != null)
                members.InsertRange(0, mailUser.preferences.forwarding);
            mailUser.preferences.forwarding = members.ToArray();
        }

        protected List<string> getMailGroupMembers(MailUser mailUser)
        {
            List<string> members = new List<string>();
            using (PSASQLRecordSet rs = Db.query("SELECT `address` FROM `mail_redir` WHERE `mn_id` = ?", mailUser.id))
            {
                while (rs.next())
                    members.Add(rs[0]);
            }
            return members;
        }

        protected virtual void dumpAutoresponders(MailUser mailUser, PSASQLRecordSet rs)
        {
            List<MailAutoresponder> responders = new List<MailAutoresponder>();
            // The attachment hook runs before the autoresponder rows are read.
            dumpMailNameAutoResponderAttaches(mailUser);
            using (PSASQLRecordSet respRs = Db.query("SELECT * FROM `mail_resp` WHERE `mn_id` = ?", mailUser.id))
            {
                while (respRs.next())
                    responders.Add(dumpAutoresponder(respRs));
            }
            // Autoresponders are set only when at least one row exists; otherwise
            // preferences.autoresponders is left unchanged.
            if (responders.Count > 0)
            {
                mailUser.preferences.autoresponders = new MailAutoresponders();
                mailUser.preferences.autoresponders.autoresponder = responders.ToArray();
            }
        }

        /// <summary>The attachments of the mail user's autoresponders stay in the panel's folders: none are dumped.</summary>
        protected virtual void dumpMailNameAutoResponderAttaches(MailUser mailUser)
        {
        }

        protected MailAutoresponder dumpAutoresponder(PSASQLRecordSet respRs)
        {
            MailAutoresponder responder = new MailAutoresponder();
            responder.name = respRs["resp_name"];
            responder.contentType = respRs["content_type"];
            // The settings and limits hooks do nothing here, so a base autoresponder holds only
            // its name and content type.
            dumpAutoresponderGeneralSettings(respRs, responder);
            dumpAutoresponderLimits(respRs, responder);
            return responder;
        }

        protected virtual void dumpAutoresponderGeneralSettings(PSASQLRecordSet respRs, MailAutoresponder responder)
        {
        }

        protected virtual void dumpAutoresponderLimits(PSASQLRecordSet respRs, MailAutoresponder responder)
        {
        }
    }
}
