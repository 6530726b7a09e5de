/*
 * Wraps a psa9 dump object and adds helpers for it: a vendor lookup, a billing connection lookup,
 * and dumping of users and roles. All database access goes through the wrapped object's Db and all
 * problems are reported through its DumpEnv. PsaStructure and DumpAgent cast the wrapped object's
 * members to the Psa100 types, so the wrapped object must carry those. dumpUsers and dumpRoles add
 * entries to the lists already on the owner and skip names or ids that are already there, so
 * calling either one twice adds nothing new.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using psadumpagent;
using psa9dumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa100dumpagent
{
   public class PSADumpObjectExt
   {
      private const string PARAM_PPB_URL = "ppb-url";
      private const string PARAM_REMOTE_ACCESS_HASH = "remote-access-hash";
      private const string PARAM_INTEGRATION_API_VERSION = "integration-api-version";
      /// <summary>
      /// The wrapped object. It is set once in the constructor, and every query, warning, structure
      /// lookup and agent call in this class goes through it.
      /// </summary>
      private psa9dumpagent.PSADumpObject m_dumpObject;

      /// <summary>
      /// The cast throws InvalidCastException when the wrapped object's structure is not a
      /// Psa100Structure, and any caller inside a try turns that into a warning.
      /// </summary>
      private Psa100Structure PsaStructure { get { return (Psa100Structure)m_dumpObject.PsaStructure; } }
      private Psa100DumpAgent DumpAgent { get { return (Psa100DumpAgent) m_dumpObject.DumpAgent; } }

      public PSADumpObjectExt(psa9dumpagent.PSADumpObject dumpObject)
      {
         this.m_dumpObject = dumpObject;
      }

      /// <summary>
      /// Fetch vendor GUID and login by vendor id
      /// </summary>
      /// <param name="vendorId">Vendor id from DB.
      /// Coulb be NULL</param>
      /// <returns>Tuple(VendorGUID, VendorLogin)</returns>
      public Tuple<string, string> getVendorInfo(string vendorId)
      {
         Tuple<string, string> vendorGUid = null;
         // Only the first matching row is read. When no row matches, a warning is added and null
         // is returned, so callers must handle null.
         using (var rs = m_dumpObject.Db.query("SELECT `guid`, `login` FROM `clients` WHERE `id` = ?", vendorId))
         {
            if (!rs.next())
            {
               m_dumpObject.DumpEnv.addWarning(string.Format("Could not found vendor_id '{0}' in the database!", vendorId));
            }
            else
            {
               // Item1 is the guid and Item2 is the login, in the same order as the SELECT
               // columns.
               vendorGUid = new Tuple<string, string>(rs[0], rs[1]);
            }
         }
         return vendorGUid;
      }
    

      /// <summary>
      /// Returns null when the client has no ppb-url parameter or its value is empty. Any exception
      /// during the lookup or while building the connection is recorded as an error and also gives
      /// null, so the calling dump carries on.
      /// </summary>
      public psadumpschema.Types.PpbConnection getPpbConnection(string clientId)
      {
         // This check sits outside the try, so the ArgumentException reaches the caller instead of
         // being logged as a billing error.
         if (String.IsNullOrEmpty(clientId))
            throw new ArgumentException("Client Id is null or empty string", "clientId");

         try
         {
            string url = getClientParamFromDb(clientId, PARAM_PPB_URL);
            if (String.IsNullOrEmpty(url))
               return null;

            return new psadumpschema.Types.PpbConnection(url);
         }
         catch (Exception ex)
         {
            m_dumpObject.DumpEnv.addError("Unable to backup billing information", ex);
            return null;
         }
      }
      
      /// <summary>
      /// Gets client param from DB
      /// </summary>
      /// <param name="clientId">Client ID</param>
      /// <param name="paramName">Parameter name</param>
      /// <returns>Param value or NULL in query returns Emply Record Set</returns>
      private string getClientParamFromDb(string clientId, string paramName)
      {
         if (String.IsNullOrEmpty(clientId))
            throw new ArgumentException("Client Id is null or empty string", "clientId");

         if (String.IsNullOrEmpty(paramName))
            throw new ArgumentException("Client parameter name is null or empty string", "paramName");

         // Only the first row is used, and null means no row was found.
         using (var rs = m_dumpObject.Db.query("SELECT `val` FROM `cl_param` WHERE `cl_id` = ? AND `param` = '?'", clientId, paramName))
         {
            if (!rs.next())
               return null;

            return rs[0];
         }
      }

      #region shared methods

      public void dumpUsers(IUsersOwner usersNewOwner, string originalOwnerName)
      {
         if (usersNewOwner == null)
            throw new ArgumentNullException("usersOwner");

         List<string> userNames;
         try
         {
            userNames = PsaStructure.GetUsers(originalOwnerName);
            if (userNames == null || userNames.Count == 0)
               return;


            // The list is seeded with the owner's existing user names so those users are skipped.
            // For example, if the owner already has "a" and the structure returns "a" and "b",
            // only "b" is dumped and added.
            List<string> dumpedUsersNames = new List<string>();
            if (usersNewOwner.Users == null)
               usersNewOwner.Users = new List<User>();
            else
               usersNewOwner.Users.ForEach(user => dumpedUsersNames.Add(user.name));

            foreach (string userName in userNames)
            {
               try
               {
                  if (dumpedUsersNames.Contains(userName))
                     continue;
                  User user = new User(userName);
                  // The user joins the owner's list only after dump() succeeds. A failure adds a
                  // warning naming that user, and the loop goes on to the next user.
                  DumpAgent.createSmbUserDumpObject(usersNewOwner, user).dump();
                  usersNewOwner.Users.Add(user);
               }
               catch(Exception ex)
               {
                  m_dumpObject.DumpEnv.addWarning(string.Format("Cannot backup user '{0}'", userName), ex.Message);
               }
            }
         }
         catch (Exception ex)
         {
            // This outer catch handles failures in GetUsers or while setting up the list, and adds
            // one warning for the whole owner.
            m_dumpObject.DumpEnv.addWarning(string.Format("Cannot backup {0} users", originalOwnerName), ex.Message);
         }
      }

      public void dumpRoles(IRolesOwner rolesNewOwner, string originalOwnerName)
      {
         if (rolesNewOwner == null)
            throw new ArgumentNullException("rolesOwner");

         IDictionary<string, string> rolesDict;
         try
         {
            // The dictionary key is the role id, used for de-duplication. The value is passed to
            // Role as its second argument and is the name shown in warnings.
            rolesDict = PsaStructure.GetRoles(originalOwnerName);
            if (rolesDict == null || rolesDict.Count == 0)
               return;

            // Seeded with existing role ids, so roles already on the owner are skipped in the same
            // way as users.
            List<string> dumpedRolesIds = new List<string>();
            if (rolesNewOwner.Roles == null)
               rolesNewOwner.Roles = new List<Role>();
            else
               rolesNewOwner.Roles.ForEach(role => dumpedRolesIds.Add(role.id));

            foreach (string roleId in rolesDict.Keys)
            {
               try
               {
                  if (dumpedRolesIds.Contains(roleId))
                     continue;
                  Role role = new Role(roleId, rolesDict[roleId]);
                  DumpAgent.createSmbRoleDumpObject(rolesNewOwner, role).dump();
                  rolesNewOwner.Roles.Add(role);
               }
               catch(Exception ex)
               {
                  m_dumpObject.DumpEnv.addWarning(string.Format("Cannot backup role '{0}'", rolesDict[roleId]), ex.Message);
               } 
            }
         }
         catch (Exception ex)
         {
            m_dumpObject.DumpEnv.addWarning(string.Format("Cannot backup {0} roles", originalOwnerName), ex.Message);
         }
      }

      #endregion
   }
}
