/*
 * Dumps one SMB user by login from a single joined query over the user, role, mailbox and mailbox
 * domain. The row fills identity, role reference, password, lock status, the domain-admin and
 * external-email flags, and the contact details. dumpUserCommonInfo is protected so other user
 * dumps can reuse the shared part.
 */
using System;
using System.Collections.Generic;
using System.Text;
using psa9dumpagent;
using psadumpschema;
using psadumpschema.Types;
using psadumpagent;

namespace psa100dumpagent
{
    public class SmbUserDumpObject : PSADumpObject
    {
        protected User _user;

        public SmbUserDumpObject(Psa9DumpAgent dumpAgent, object owner, User user)
            : base(dumpAgent, owner)
        {
            _user = user;
        }

        public override void dump()
        {
            // Only the first row is read; if the LEFT JOIN to mail yields several rows, the others
            // are ignored.
            using (PSASQLRecordSet rs = DumpEnv.db.query( 
                "SELECT smb_users.id, smb_users.password, smb_users.contactName, smb_users.email, smb_users.creationDate, smb_users.uuid, " 
                +"smb_users.isLocked, smb_users.isBuiltIn, smb_roles.name, smb_users.companyName, smb_users.phone, smb_users.fax, smb_users.address, "
                +"smb_users.city, smb_users.state, smb_users.zip, smb_users.country, smb_users.isDomainAdmin, smb_users.externalId, mail.id AS mailId, "
                +"mail.mail_name AS mailName, domains.displayName AS domainName "
                +"FROM smb_users INNER JOIN smb_roles ON smb_users.roleId = smb_roles.id "
                +"LEFT JOIN mail ON smb_users.id = mail.userId LEFT JOIN domains ON mail.dom_id = domains.id WHERE smb_users.login = '?'", _user.name))
            {
                if (!rs.next())
                {
                    throw new BUException(String.Format("User {0} not found", _user.name));
                }

                dumpUserCommonInfo(rs);

                // int.Parse throws if the column is empty or not numeric. Only a value of 1 marks
                // the user as domain admin.
                int isDomainAdmin = int.Parse(rs["isDomainAdmin"]);
                _user.isDomainAdmin = new CBoolean(isDomainAdmin == 1);
                // No linked mailbox means the user's email is treated as external; otherwise
                // externalEmail stays unset.
                if (String.IsNullOrEmpty(rs["mailId"]))
                {
                    _user.externalEmail = new CBoolean(true);
                }
                if (!String.IsNullOrEmpty(rs["externalId"]))
                {
                    _user.externalId = rs["externalId"];
                }
                dumpUserContacts(rs);
            }
        }

        /// <summary>
        /// Expects a row with the columns selected in dump(), read by name.
        /// </summary>
        protected void dumpUserCommonInfo(PSASQLRecordSet userRs)
        {
            _user.id = userRs["id"];
            _user.guid = userRs["uuid"];
            _user.contact = userRs["contactName"];
            _user.email = !String.IsNullOrEmpty(userRs["mailName"]) && !String.IsNullOrEmpty(userRs["domainName"])
                ? String.Format("{0}@{1}", userRs["mailName"], userRs["domainName"]) : userRs["email"];
            _user.crDate = new CDate(CDate.DateTimeFromSmbString(userRs["creationDate"]));
            _user.isBuiltIn = new CBoolean(userRs.getInt32("isBuiltIn") == 1);

            _user.limitsAndPermissions = new UserLimitsAndPermissions();
            _user.limitsAndPermissions.roleRef = userRs["name"];
            _user.properties = new UserProperties();
            // The stored password text is copied unchanged and labelled as plain type with base64
            // encoding.
            _user.properties.password = new Password(userRs["password"]);
            _user.properties.password.type = new PasswordTypeEntity(PasswordType.VALUE_PLAIN);
            _user.properties.password.encoding = new EncodingEntity(psadumpschema.Types.Encoding.VALUE_BASE64);
            _user.properties.status = new Status();
            // isLocked 0 gives the enabled status. Any other number gives a single disabled-by
            // entry with the "other" reason, and non-numeric text throws.
            int isLocked = int.Parse(userRs["isLocked"]);
            if (isLocked == 0)
            {
                _user.properties.status.enabled = new DumpObject();
            }
            else
            {
                DisabledBy status = new DisabledBy();
                status.name = new DisabledByNameEntity(DisabledByName.VALUE_OTHER);
                _user.properties.status.disabledBy = new DisabledBy[] { status };
            }
        }

        /// <summary>
        /// Adds a contact entry only for non-empty fields, in the fixed order company, phone, fax,
        /// address, city, state, zip, country. preferences is always replaced, possibly with an
        /// empty array.
        /// </summary>
        private void dumpUserContacts(PSASQLRecordSet userRs)
        {
            List<PInfo> contactList = new List<PInfo>();
            if (!String.IsNullOrEmpty(userRs["companyName"]))
            {
                contactList.Add(new PInfo(PInfoName.VALUE_COMPANY, userRs["companyName"]));
            }
            if (!String.IsNullOrEmpty(userRs["phone"]))
            {
                contactList.Add(new PInfo(PInfoName.VALUE_PHONE, userRs["phone"]));
            }
            if (!String.IsNullOrEmpty(userRs["fax"]))
            {
                contactList.Add(new PInfo(PInfoName.VALUE_FAX, userRs["fax"]));
            }
            if (!String.IsNullOrEmpty(userRs["address"]))
            {
                contactList.Add(new PInfo(PInfoName.VALUE_ADDRESS, userRs["address"]));
            }
            if (!String.IsNullOrEmpty(userRs["city"]))
            {
                contactList.Add(new PInfo(PInfoName.VALUE_CITY, userRs["city"]));
            }
            if (!String.IsNullOrEmpty(userRs["state"]))
            {
                contactList.Add(new PInfo(PInfoName.VALUE_STATE, userRs["state"]));
            }
            if (!String.IsNullOrEmpty(userRs["zip"]))
            {
                contactList.Add(new PInfo(PInfoName.VALUE_ZIP, userRs["zip"]));
            }
            if (!String.IsNullOrEmpty(userRs["country"]))
            {
                contactList.Add(new PInfo(PInfoName.VALUE_COUNTRY, userRs["country"]));
            }

            _user.preferences = new UserPreferences();
            _user.preferences.pinfo = contactList.ToArray();
        }
    }
}
