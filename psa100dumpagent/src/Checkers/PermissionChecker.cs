/*
 * Rejects five permission names (cgi, spellChecker, webUsers, webUsersGrp and manageCSharedSSL) by
 * throwing a SilentException that names the permission. Any other permission returns normally from
 * this override of the psa9 checker's CheckName.
 */
using psadumpschema.Types;
using psa9dumpagent.Checkers;
using psadumpagent;

namespace psa100dumpagent.Checkers
{
    public sealed class PermissionChecker : psa9dumpagent.Checkers.PermissionChecker
    {
        public override void CheckName(PermissionName name)
        {
            switch (name)
            {
                case PermissionName.cgi:
                case PermissionName.spellChecker:
                case PermissionName.webUsers:
                case PermissionName.webUsersGrp:
                case PermissionName.manageCSharedSSL:
                    throw new SilentException(string.Format("Permission '{0}' is not allowed to backup", name));
            }
        }
    }
}
