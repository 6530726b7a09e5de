/*
 * Refines the base overuse policy. When the base reports block but OveruseSuspend is not "true",
 * the result becomes not_suspend, or not_suspend_notify if OveruseNotify is "true".
 */
using System.Collections.Generic;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psadumpagent;

namespace psa100dumpagent.Dumpers
{
    public class OverusePolicyDumper : psa9dumpagent.Dumpers.OverusePolicyDumper
    {
        public const string PARAM_OVERUSE_SUSPEND = "OveruseSuspend";        

        public OverusePolicyDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent) { }

        public override string getOverusePolicy(IDictionary<string, string> parameters)
        {
            string policy = base.getOverusePolicy(parameters);

            // this flag indicates whether a policy Suspend or Block was selected
            bool isSuspend = parameters.ContainsKey(PARAM_OVERUSE_SUSPEND) ? parameters[PARAM_OVERUSE_SUSPEND] == "true" : false;
            // Missing keys count as false, and only the exact lowercase string "true" counts as
            // true.
            bool isNotifyAdmin = parameters.ContainsKey("OveruseNotify") ? parameters["OveruseNotify"] == "true" : false;

            if (policy == "block" && !isSuspend)
            {
                if(isNotifyAdmin)
                    return "not_suspend_notify";
                else
                    return "not_suspend";
            }

            // Any other policy, or block with suspension selected, passes through unchanged.
            return policy;
        }
    }
}
