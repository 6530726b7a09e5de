/*
 * Top-level dump agent for version 10.3. It keeps the inherited dump flow and overrides its
 * factory methods, so domains, the server, SMB users and dumpers are built from this level's
 * classes.
 */
using psadumpschema;
using psadumpagent;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psa102dumpagent;
using psa101dumpagent.Dumpers;
using psa100dumpagent;

namespace psa103dumpagent
{
	public class Psa103DumpAgent : Psa102DumpAgent
	{
		public Psa103DumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator) : base(dumpEnv, fsCreator)
		{
		}

		public override string getDumpVersion()
		{
			return "10.3";
		}

		protected override psa9dumpagent.PSADomainObject getPSADomainObject(object owner, Domain domain)
		{
			return new DomainDumpObject(this, owner, domain);
		}

		protected override psa9dumpagent.ServerDumpObject getServerDumpObject(Admin admin, Server server)
		{
			return new ServerDumpObject(this, admin, server);
		}

		public override psa100dumpagent.SmbUserDumpObject createSmbUserDumpObject(IUsersOwner usersOwner, User user)
		{
			return new SmbUserDumpObject(this, usersOwner, user);
		}

		/// <summary>
		/// Every dumper the base flow creates comes from this factory, which is how the 10.3
		/// ApsPackagesDumper gets used.
		/// </summary>
		protected override psa9dumpagent.Dumpers.DumpersFactory getDumpersFactory()
		{
			return new psa103dumpagent.Dumpers.DumpersFactory(this);
		}
	}
}
