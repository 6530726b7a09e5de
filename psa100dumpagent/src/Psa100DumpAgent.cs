/*
 * Specialises the psa9 dump agent for version 10. It reports dump version 10.0 and picks the
 * PowerUser dump format from a misc setting. Its overridden factory methods make the server,
 * reseller, client and domain objects, the content builder, the dumpers factory and the checkers
 * use their version 10 classes. It also adds creation methods for site, SMB user and SMB role dump
 * objects.
 */
using System.Collections.Generic;
using psadumpagent;
using psadumpschema;
using psa9dumpagent;
using psa9dumpagent.Checkers;
using psa9dumpagent.Dumpers;

namespace psa100dumpagent
{
    public class Psa100DumpAgent : Psa9DumpAgent
    {
        public Psa100DumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator) : base(dumpEnv, fsCreator) { }

        public override string getDumpVersion()
        {
            return "10.0";
        }
        
        public override string getDumpFormat()
        {
            // Reads the power_user_panel row of misc. A missing row, or any value other than a
            // case-insensitive true, falls back to the base format.
            using (PSASQLRecordSet rs = Db.query("SELECT `val` FROM misc WHERE param = '?'", "power_user_panel"))
            {
                return (rs.next() && string.Compare(rs["val"], bool.TrueString, true) == 0) 
                    ? "PowerUser" : base.getDumpFormat();
            }
        }

        protected override psa9dumpagent.ServerDumpObject getServerDumpObject(Admin admin, Server server)
        {
            return new ServerDumpObject(this, admin, server);
        }

        protected override psa9dumpagent.PSAResellerObject getPSAResellerObject(object owner, Reseller reseller, List<string> clients, List<string> domains)
        {
            // The string lists are copied into arrays for the constructor.
            return new PSAResellerObject(this, owner, reseller, clients.ToArray(), domains.ToArray());
        }

        protected override psa9dumpagent.PSAClientObject getPSAClientObject(object owner, Client client, List<string> domains)
        {
            return new PSAClientObject(this, owner, client, domains.ToArray());
        }

        protected override psa9dumpagent.PSADomainObject getPSADomainObject(object owner, Domain domain)
        {
            return new PSADomainObject(this, owner, domain);
        }

        public virtual SiteDumpObject CreateSiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, 
            SiteAppDumpObject webspaceSiteApps)
        {
            // Passes the given dumpAgent, which need not be this agent, to the new SiteDumpObject.
            return new SiteDumpObject(dumpAgent, owner, site, webspace, webspaceSiteApps);
        }

        public override psa9dumpagent.VHostContentBuilder CreateVHostContentBuilder()
        {
            return new VHostContentBuilder(this);
        }

        /// <summary>
        /// This factory supplies the version 10 template, overuse, mail, APS package and
        /// subscription dumpers.
        /// </summary>
        protected override psa9dumpagent.Dumpers.DumpersFactory getDumpersFactory()
        {
            return new Dumpers.DumpersFactory(this);
        }

        /// <summary>
        /// These checkers apply the version 10 rejections of limits and permissions.
        /// </summary>
        protected override psa9dumpagent.Checkers.LimitChecker createLimitChecker()
        {
            return new psa100dumpagent.Checkers.LimitChecker();
        }

        protected override psa9dumpagent.Checkers.PermissionChecker createPermissionChecker()
        {
            return new psa100dumpagent.Checkers.PermissionChecker();
        }

        public virtual SmbUserDumpObject createSmbUserDumpObject(psadumpschema.IUsersOwner usersOwner, psadumpschema.User user)
        {
            return new SmbUserDumpObject(this, usersOwner, user);
        }
    
        public virtual SmbRoleDumpObject createSmbRoleDumpObject(psadumpschema.IRolesOwner rolesOwner, psadumpschema.Role role)
        {
            return new SmbRoleDumpObject(this, rolesOwner, role);
        }
    }
}
