/*
 * Reads the subscription of one object from the Subscriptions table: its locked and synchronized
 * flags, plus the plans linked through PlansSubscriptions, each resolved to a template uuid in
 * Templates. getSubscription drives the queries through overridable helpers for the record set and
 * the field mapping. Any per-row failure becomes a warning instead of an exception.
 */
using System.Collections.Generic;
using System;
using psadumpagent;
using psadumpschema;
using psa9dumpagent;
using psa9dumpagent.Dumpers;

namespace psa100dumpagent.Dumpers
{
    public class SubscriptionDumper : psa9dumpagent.Dumpers.TemplateDumper
    {
        public SubscriptionDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent) { }

        public virtual Subscription getSubscription(string objectId, string objectType)
        {
            Subscription subscription = new Subscription();

            // Every matching row writes into the same Subscription, so when several rows match,
            // later ones overwrite earlier flags and plans.
            using (PSASQLRecordSet rs = getSubscriptionsRecordSet(objectId, objectType))
            {
                while (rs.next())
                {
                    try
                    {
                        fillSubscriptionFromRs(subscription, rs);
                        subscription.plan = getPlan(rs["id"]);
                    }
                    catch (System.Exception ex)
                    {
                        // A failed row is logged and its exception passed to ignoreException. The
                        // loop goes on, and the object still gets a Subscription.
                        DumpEnv.addWarning(string.Format("Cannot backup subscription of '{0}' with id '{1}'", objectType, objectId), ex.Message);
                        DumpEnv.ignoreException(ex);
                    }
                }
            }
            return subscription;
        }

        protected virtual void fillSubscriptionFromRs(Subscription subscription, PSASQLRecordSet rs)
        {
            subscription.locked = new psadumpschema.Types.CBoolean(rs["locked"]);
            subscription.synchronized = new psadumpschema.Types.CBoolean(rs["synchronized"]);            
        }

        protected virtual PSASQLRecordSet getSubscriptionsRecordSet(string objectId, string objectType)
        {
            // The object type is placed inside quotes in the SQL text, while the object id is not.
            return Db.query("SELECT `id`, `locked`, `synchronized` FROM `Subscriptions` WHERE `object_id` = ? AND `object_type` = '?'", objectId, objectType);            
        }

        private List<Plan> getPlan(string subscriptionId)
        {
            List<Plan> subscriptionPlan = new List<Plan>();

            // For each plan row, the template is looked up by id in a separate query.
            using (PSASQLRecordSet planRs = Db.query("SELECT `plan_id`, `quantity` FROM `PlansSubscriptions` WHERE `subscription_id` = ?", subscriptionId))
            {
                while(planRs.next())
                {
                    string planId = planRs[0];
                    string quantity = planRs[1];
                        
                    using (PSASQLRecordSet templateRs = Db.query("SELECT `uuid`, `type` FROM `Templates` WHERE `id` = ?", planId)) 
                    {
                        // A plan whose template is missing is skipped with a warning rather than
                        // an error.
                        if (!templateRs.next())
                            DumpEnv.addWarning(string.Format("Cannot backup subscription item with id '{0}': Template with id '{1}' is not found",
                                                  Db.escape(subscriptionId), Db.escape(planId)));
                        else
                        {
                            // The Plan gets the quantity and the template uuid, not the plan id.
                            Plan plan = new Plan(quantity, templateRs[0]);
                            // Only add-on templates get is_addon set; otherwise it stays unset.
                            if (templateRs[1] == "domain_addon")
                            {
                                plan.is_addon = new psadumpschema.Types.CBoolean(true);
                            }
                            subscriptionPlan.Add(plan);
                        }
                    }
                }
            }
            return subscriptionPlan;
        }
    }
}
