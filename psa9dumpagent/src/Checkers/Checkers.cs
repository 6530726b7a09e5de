/*
 * The checkers that decide which limits and permissions may go into the dump. The panel 9 agent
 * takes them all; a version's checker throws SilentException for one it refuses.
 */
using psadumpschema.Types;

namespace psa9dumpagent.Checkers
{
    public class LimitChecker
    {
        public virtual void CheckName(LimitName name)
        {
        }
    }

    public class PermissionChecker
    {
        public virtual void CheckName(PermissionName name)
        {
        }
    }
}
