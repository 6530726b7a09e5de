/*
 * Dumps one SMB role: first its built-in flag, then, outside conflict-detection runs, its general
 * permissions as allowed/denied pairs.
 */
using System;
using System.Collections.Generic;
using psa9dumpagent;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa100dumpagent
{
    public class SmbRoleDumpObject : PSADumpObject
    {
        protected Role _role;

        public SmbRoleDumpObject(Psa9DumpAgent dumpAgent, IRolesOwner owner, Role role)
            : base(dumpAgent, owner)
        {
            _role = role;
        }

        /// <summary>
        /// A role missing from smb_roles throws BUException. A permission query failure only logs a
        /// warning, leaving limitsAndPermissions created but with no permission list.
        /// </summary>
        public override void dump()
        {
            using (PSASQLRecordSet rs1 = DumpEnv.db.query(
                   "SELECT isBuiltIn FROM smb_roles WHERE id = ?",
                   _role.id))
            {
                if (!rs1.next())
                {
                    throw new BUException(String.Format("Role {0} not found", _role.name));
                }
                _role.isBuiltIn = new CBoolean(rs1.getInt32("isBuiltIn") == 1);
            }

            // Conflict checks need only identity and the built-in flag, so permissions are
            // skipped.
            if (DumpEnv.Params.ForConflicts)
            {
                return;
            }

            _role.limitsAndPermissions = new RoleLimitsAndPermissions();
            Dictionary<string, bool> permissions = new Dictionary<string, bool>();
            try
            {
                using (PSASQLRecordSet rs2 = DumpEnv.db.query(
                    "SELECT smb_generalpermissions.code, smb_rolegeneralpermissions.isAllowed FROM smb_roles "
                    +"INNER JOIN smb_rolegeneralpermissions ON smb_roles.id = smb_rolegeneralpermissions.roleId "
                    +"INNER JOIN smb_generalpermissions ON smb_generalpermissions.id = smb_rolegeneralpermissions.generalPermissionId "
                    +"WHERE smb_roles.id = ?", _role.id))
                {
                    while (rs2.next())
                    {
                        // isAllowed of 1 means allowed and any other value denied. A duplicate
                        // code makes Dictionary.Add throw, which lands in the catch below.
                        permissions.Add(rs2[0], rs2.getInt32("isAllowed") == 1);
                    }
                    _role.limitsAndPermissions.permission = dumpPermissions(permissions);
                }
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning("Unable to backup permissions for role " + _role.name);
                DumpEnv.ignoreException(ex);
            }
        }

        /// <summary>
        /// Turns each code/flag pair into a RolePermission in dictionary enumeration order;
        /// subclasses can override it to filter or reshape the list.
        /// </summary>
        protected virtual List<RolePermission> dumpPermissions(Dictionary<string, bool> permissions)
        {
            List<RolePermission> list = new List<RolePermission>(permissions.Count);
            foreach (string code in permissions.Keys)
            {
                list.Add(new RolePermission(code, new CBoolean(permissions[code])));
            }
            return list;
        }
    }
}
