/*
 * Adapts mail dumping from the psa9 base to version 10 data. Several base steps are overridden to
 * do nothing, autoresponders are read with at most one per mail user, and mail groups become a
 * forwarding flag plus a member list.
 */
using System.Collections.Generic;
using psadumpagent;
using psadumpschema;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
namespace psa100dumpagent.Dumpers
{
    /// <summary>
    /// MailDumper - creates xml tags describing mail on domain
    /// </summary>
    public class MailDumper : psa9dumpagent.Dumpers.MailDumper
    {
        public MailDumper(Psa9DumpAgent dumpAgent, Site domain) : base(dumpAgent, domain) { }

        protected override void dumpMailUserGuiSettings(MailUser mailUser, Dictionary<string, string> mailParams)
        {
            //No guiSettings in PSA 10
        }

        protected override void dumpMailRedirect(PSASQLRecordSet rs, MailUser mailUser)
        {
            //got <redirect> tag in psa100               
        }

        protected override void dumpMailUserPermissions(string permId, MailUser mailUser, Dictionary<string, string> mailParams)
        {
            //no permissions for mail names in psa10 
        }

        protected override void dumpAutoresponderLimits(PSASQLRecordSet respRs, psadumpschema.MailAutoresponder responder)
        {
          //No limits in 10
        }

        protected override void dumpAutoresponderGeneralSettings(PSASQLRecordSet respRs, psadumpschema.MailAutoresponder responder)
        {
            //No general settings in 10            
        }

        protected override void dumpAutoresponders(MailUser mailUser, PSASQLRecordSet rs)
        {
            DumpEnv.addDebug("Dump mail user autoresponders");
                                    
            // The autoresponders element is created even when the user has no autoresponder row,
            // so it may be left empty.
            mailUser.preferences.autoresponders = new MailAutoresponders();
            
            // Attachments are dumped before the responder row is read.
            dumpMailNameAutoResponderAttaches(mailUser);
            
            // The query is parameterised on the mail user's id, and only the first returned row is
            // used.
            using (PSASQLRecordSet respRs = Db.query("SELECT * from `mail_resp` WHERE `mn_id` = ?", mailUser.id))
            {
                //in 10.0 a mail user has no more than one auto responder
                if (respRs.next())
                {
                    // A failing responder is logged as a warning, and the user keeps the empty
                    // autoresponders element.
                    try
                    {
                        // dumpAutoresponder may return null, in which case nothing is stored.
                        psadumpschema.MailAutoresponder responder = dumpAutoresponder(respRs);

                        //10.3.5-b37533 - fix for html content type 
                        if(responder != null && responder.contentType == "html")
                            responder.contentType = "text/html";

                        if (responder != null)
                            mailUser.preferences.autoresponders.autoresponder = new psadumpschema.MailAutoresponder[] { responder };
                    }
                    catch (System.Exception ex)
                    {
                        DumpEnv.addWarning("Cannot backup autoresponder", ex.Message);
                    }
                }
            }
        }

        protected override void dumpMailGroup(PSASQLRecordSet rs, MailUser mailUser)
        {                        
            // forwardingEnabled is taken from the mail_group column of the mail name row.
            mailUser.forwardingEnabled = new psadumpschema.Types.CBoolean(rs["mail_group"], false);

            List<string> members = getMailGroupMembers(mailUser);

            // Forwarding is only set when there is at least one member; a null or empty list
            // leaves it untouched.
            if(members != null && members.Count > 0)
            {
                mailUser.preferences.forwarding = members.ToArray();
            }            
        }
    }
}
