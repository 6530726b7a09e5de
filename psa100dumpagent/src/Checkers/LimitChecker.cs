/*
 * Rejects the limits max_box, mboxquota and web_users by throwing a SilentException that names the
 * limit. Every other limit name returns normally from this override of the psa9 checker's
 * CheckName.
 */
using psadumpschema.Types;
using psa9dumpagent.Checkers;
using psadumpagent;

namespace psa100dumpagent.Checkers
{
    public sealed class LimitChecker : psa9dumpagent.Checkers.LimitChecker
    {
        public override void CheckName(LimitName name)
        {
            switch (name)
            {
                case LimitName.max_box:
                case LimitName.mboxquota:
                case LimitName.web_users:
                    throw new SilentException(string.Format("Limit '{0}' is not allowed to backup", name));
            }
        }
    }
}
