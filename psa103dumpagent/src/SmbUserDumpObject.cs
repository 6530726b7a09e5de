/*
 * After the base SMB user dump, looks up the user's external id for the file-sharing provider's
 * sharing permission by login and stores it in fileSharingId.
 */
using System;
using psa9dumpagent;
using psadumpschema;
using psadumpagent;

namespace psa103dumpagent
{
	public class SmbUserDumpObject : psa100dumpagent.SmbUserDumpObject
	{
		public SmbUserDumpObject(Psa9DumpAgent dumpAgent, object owner, User user) : base(dumpAgent, owner, user)
		{
		}

		public override void dump()
		{
			base.dump();

			using (PSASQLRecordSet rs = this.DumpEnv.db.query("SELECT smb_servicePermissionAccounts.externalId FROM smb_servicePermissionAccounts INNER JOIN smb_servicePermissions ON smb_servicePermissionAccounts.servicePermissionId = smb_servicePermissions.id INNER JOIN smb_serviceProviders ON smb_serviceProviders.id = smb_servicePermissions.serviceProviderId INNER JOIN smb_users ON smb_users.id = smb_servicePermissionAccounts.userId WHERE smb_serviceProviders.classname ='Smb_Service_Provider_FileSharing' AND smb_servicePermissions.permissionCode='sharing' AND smb_users.login = '?'", _user.name))
			{
				// A user with no such permission row fails the dump with BUException.
				if (!rs.next())
				{
					throw new BUException(String.Format("Unable to dump filesharing permission for user {0}", _user.name));
				}
				// A null or empty externalId leaves fileSharingId as the base dump set it.
				if (!String.IsNullOrEmpty(rs["externalId"]))
				{
					_user.fileSharingId = rs["externalId"];
				}
			}
		}
	}
}
