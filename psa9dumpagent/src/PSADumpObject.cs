/*
 * Base of the dump objects: each fills one schema object from the panel database in dump(),
 * with the agent, the dump env, the database and the content builder at hand, and the limits and
 * permissions reading (with the agent's checkers) that accounts and domains share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent
{
    /// <summary>
    /// Base of the dump objects; each subclass fills its schema object in dump() and reaches the
    /// agent's env, database and structure through the properties below.
    /// </summary>
    public abstract class PSADumpObject
    {
        private readonly Psa9DumpAgent m_dumpAgent;
        /// <summary>
        /// The schema object that a dump object belongs under; subclasses pass it on when they
        /// register paths.
        /// </summary>
        private readonly object m_owner;

        protected PSADumpObject(Psa9DumpAgent dumpAgent, object owner)
        {
            m_dumpAgent = dumpAgent;
            m_owner = owner;
        }

        public Psa9DumpAgent DumpAgent { get { return m_dumpAgent; } }
        public object Owner { get { return m_owner; } }
        /// <summary>
        /// The agent's current values are read on every access; this object keeps no copy of them.
        /// </summary>
        public DumpEnv DumpEnv { get { return m_dumpAgent.DumpEnv; } }
        public PSADatabase Db { get { return m_dumpAgent.Db; } }
        public Psa9Structure PsaStructure { get { return m_dumpAgent.PsaStructure; } }

        public abstract void dump();

        protected void addFileToContent(object obj, CidType cidType, string fileName, object owner, string filePrefix)
        {
            DumpAgent.ContentBuilder.AddFileToContent(obj, cidType, fileName, owner, filePrefix);
        }

        protected void addDirectoryToContent(object obj, CidType cidType, string directory, object owner, string filePrefix)
        {
            DumpAgent.ContentBuilder.AddDirectoryToContent(obj, cidType, directory, owner, filePrefix);
        }

        public static string getFileContentAsBase64String(string fileName)
        {
            // The whole file is read into memory before it is encoded.
            return Convert.ToBase64String(File.ReadAllBytes(fileName));
        }

        protected string urlEncoded(string value)
        {
            // Null is treated as an empty string, so it encodes to ''.
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        /// <summary>Status of an account or domain: 0 is enabled, any other value names who disabled it.</summary>
        protected Status createStatus(string status)
        {
            Status res = new Status();
            int code;
            // A value that does not parse, or 0, gives enabled; 16 gives disabled by admin, and
            // any other number gives disabled by other. E.g. 'abc' gives enabled and '4' gives
            // other.
            if (!int.TryParse(status, out code) || code == 0)
            {
                res.enabled = new DumpObject();
            }
            else
            {
                DisabledBy by = new DisabledBy();
                by.name = new DisabledByNameEntity(code == 16 ? DisabledByName.VALUE_ADMIN : DisabledByName.VALUE_OTHER);
                res.disabledBy = new DisabledBy[] { by };
            }
            return res;
        }

        /// <summary>A database (data_bases) with its users (db_users).</summary>
        protected Database dumpDatabase(string dbId)
        {
            Database database = new Database();
            using (PSASQLRecordSet rs = Db.query("SELECT `id`, `name` FROM `data_bases` WHERE `id` = ?", dbId))
            {
                // An id with no data_bases row stops the dump with a BUException.
                if (!rs.next())
                    throw new BUException(string.Format("Database with id '{0}' is not found", dbId));
                database.id = rs["id"];
                database.name = rs["name"];
            }
            List<DbUser> users = new List<DbUser>();
            using (PSASQLRecordSet rs = Db.query("SELECT `login` FROM `db_users` WHERE `db_id` = ?", dbId))
            {
                while (rs.next())
                {
                    DbUser user = new DbUser();
                    user.name = rs[0];
                    users.Add(user);
                }
            }
            // A database with no users gets an empty array, not null.
            database.dbuser = users.ToArray();
            return database;
        }

        /// <summary>The limits of a limits collection; a limit that the agent's checker refuses is left out.</summary>
        protected virtual Limit[] getLimits(string limitId, string decompositionRule, string overusePolicy)
        {
            List<Limit> res = new List<Limit>();
            // A null or empty id gives an empty array without running a query.
            if (string.IsNullOrEmpty(limitId))
                return res.ToArray();
            using (PSASQLRecordSet rs = Db.query("SELECT `limit_name`, `value` FROM `Limits` WHERE `id` = ?", limitId))
            {
                while (rs.next())
                {
                    try
                    {
                        // An unknown name makes Enum.Parse throw an ArgumentException, which is
                        // logged as a warning. A name the checker refuses with a SilentException
                        // is only logged as debug output. Both cases skip only that row; any other
                        // exception ends the dump.
                        LimitName name = (LimitName)Enum.Parse(typeof(LimitName), rs[0]);
                        DumpAgent.LimitChecker.CheckName(name);
                        res.Add(new Limit(name, rs[1]));
                    }
                    catch (SilentException ex)
                    {
                        DumpEnv.addDebug(ex.Message);
                    }
                    catch (ArgumentException)
                    {
                        DumpEnv.addWarning(string.Format("Unknown limit '{0}' is not backed up", rs[0]));
                    }
                }
            }
            return res.ToArray();
        }

        /// <summary>The permissions of a permissions collection; one that the agent's checker refuses is left out.</summary>
        protected virtual Permission[] getPermissions(string permId)
        {
            List<Permission> res = new List<Permission>();
            if (string.IsNullOrEmpty(permId))
                return res.ToArray();
            using (PSASQLRecordSet rs = Db.query("SELECT `permission`, `value` FROM `Permissions` WHERE `id` = ?", permId))
            {
                while (rs.next())
                {
                    try
                    {
                        // Names are parsed and checked the same way as limits: an unknown name is
                        // warned about, a refused name is logged as debug output, and only that
                        // row is skipped.
                        PermissionName name = (PermissionName)Enum.Parse(typeof(PermissionName), rs[0]);
                        DumpAgent.PermissionChecker.CheckName(name);
                        res.Add(new Permission(name, new CBoolean(rs[1], false)));
                    }
                    catch (SilentException ex)
                    {
                        DumpEnv.addDebug(ex.Message);
                    }
                    catch (ArgumentException)
                    {
                        DumpEnv.addWarning(string.Format("Unknown permission '{0}' is not backed up", rs[0]));
                    }
                }
            }
            return res.ToArray();
        }
    }
}
