/*
 * Publishes a local directory over HTTPS and later removes that publication. Publishing creates a
 * local account, grants it read access on the directory and mounts the directory as an IIS virtual
 * directory under one site, which is found in the IIS metabase by its server comment. The site id
 * is resolved once in the static constructor, and every create, remove and cleanup call builds its
 * metabase paths from it. PublishDirectory and the private unpublishDirectory undo each other, and
 * CleanupSystem reuses unpublishDirectory for leftover pmm-prefixed virtual directories. Metabase
 * writes go through DirectoryEntry with bounded retries and sleeps.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using ForeignMigratorCore;
using Legacy.Advapi32;
using System.Collections.Generic;
using System.Threading;
using ForeignMigratorCore.Logger;

namespace WinAgent
{
    public sealed partial class HttpsRemoteFileSystemProvider
    {
        #region Internal definitions
        /// <summary>
        /// These constants are metabase property names, used as keys into
        /// DirectoryEntry.Properties. The derived classes inherit KeyType, so it can be reached
        /// through any of them.
        /// </summary>
        private class IISObjectProperties
        {
            public const string KeyType = "KeyType";
        }

        private class IISWebServerProperties : IISObjectProperties
        {
            public const string ServerComment = "ServerComment";
        }

        private class IISWebVirtualDirProperties : IISObjectProperties
        {
            public const string Path = "Path";
            public const string AuthFlags = "AuthFlags";
            public const string AccessFlags = "AccessFlags";
            public const string AccessSSLFlags = "AccessSSLFlags";
            public const string DirBrowseFlags = "DirBrowseFlags";
            public const string DontLog = "DontLog";
            public const string ContentIndexed = "ContentIndexed";
            public const string HttpExpires = "HttpExpires";
            public const string HttpCustomHeaders = "HttpCustomHeaders";
            public const string MimeMap = "MimeMap";
            public const string DefaultDoc = "DefaultDoc";
            public const string ScriptMaps = "ScriptMaps";
        }

		/// <summary>
		/// COM interop declaration of the IIS MIME mapping object. The DispId values bind each
		/// property to its dispatch id, and both properties are marshalled as BSTR strings.
		/// </summary>
		[ComImport]
        [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
		[Guid("9036B027-A780-11D0-9B3D-0080C710EF95")]
		public interface IISMimeType
		{
            [DispId(4)]
            string MimeType { 
                [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] 
                [DispId(4)]
                [return: MarshalAs(UnmanagedType.BStr)]
                get; 
                [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
                [DispId(4)]
                [param: In, MarshalAs(UnmanagedType.BStr)]
                set; 
            }
            [DispId(5)]
            string Extension { 
                [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
                [DispId(5)][return: MarshalAs(UnmanagedType.BStr)]
                get;
                [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
                [DispId(5)][param: In, MarshalAs(UnmanagedType.BStr)]
                set;
            }
        }

        /// <summary>
        /// The CoClass attribute maps creation of MimeMap onto MimeMapClass, and the shared Guid
        /// ties this interface to IISMimeType.
        /// </summary>
        [ComImport]
        [Guid("9036B027-A780-11D0-9B3D-0080C710EF95")]
        [CoClass(typeof(MimeMapClass))]
        public interface MimeMap : IISMimeType
        {
        }

        /// <summary>
        /// A creatable COM class whose extern property accessors are supplied by the runtime's COM
        /// interop rather than by managed code. createMimeMapInstance builds one for each virtual
        /// directory.
        /// </summary>
        [Guid("9036B028-A780-11D0-9B3D-0080C710EF95")]
        [TypeLibType(TypeLibTypeFlags.FCanCreate)]
        [ClassInterface(ClassInterfaceType.None)]
        [ComImport]
        public class MimeMapClass : MimeMap, IISMimeType
        {
            [DispId(5)]
            public virtual extern string Extension { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(5)][return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(5)][param: In, MarshalAs(UnmanagedType.BStr)] set; }
            [DispId(4)]
            public virtual extern string MimeType { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(4)][return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(4)][param: In, MarshalAs(UnmanagedType.BStr)] set; }
        }

        #endregion


        #region Constants

        /// <summary>
        /// The server comment searched for in the metabase to find the site that hosts the
        /// published virtual directories.
        /// </summary>
        private const string c_zalnotorSiteName = "ZalnotorControlPanel";
        /// <summary>
        /// The local account that gets read access on published directories when the OS major
        /// version is 6.
        /// </summary>
        private const string c_psaadmLogin = @"psaadm";

        private const string c_webConfigFilename = "web.config";
        /// <summary>
        /// The manifest resource name of the web.config embedded in this assembly; deployWebConfig
        /// copies it into published directories.
        /// </summary>
        private const string c_webConfigResourceName = "WinAgent.web.config";
        private const int c_bufferSize = 4096;
        #endregion


        /// <summary>
        /// Resolved once per process. It is 0 when no site matches, and metabase paths are then
        /// built for site 0.
        /// </summary>
        private static readonly int s_zalnotorControlPanelSiteId;
        private static readonly Assembly s_currentAssembly;

        #region Construction
        /// <summary>
        /// Runs before the type is first used. s_currentAssembly is set first, then the metabase is
        /// queried. An exception here, such as Int32.Parse failing on a site name, surfaces as
        /// TypeInitializationException and leaves the type unusable.
        /// </summary>
        static HttpsRemoteFileSystemProvider()
        {
            s_currentAssembly = typeof(HttpsRemoteFileSystemProvider).Assembly;
            s_zalnotorControlPanelSiteId = getSiteIdByServerComment(c_zalnotorSiteName);
            Logger.Debug("ZalnotorControlPanel site id", s_zalnotorControlPanelSiteId.ToString());
        }
        #endregion

        /// <summary>
        /// The account and its ACL entry are set up before the virtual directory is created, so IIS
        /// only serves the directory once those steps are done. An existing account is reused, and
        /// the given password is not applied to it.
        /// </summary>
        public void PublishDirectory(string login, string password, string vdirName, string targetDirName)
        {
            if (String.IsNullOrEmpty(login))
            {
                throw new ArgumentException("System user login is empty", "login");
            }

            if (String.IsNullOrEmpty(password))
            {
                throw new ArgumentException("System user password is empty", "password");
            }

            if (String.IsNullOrEmpty(vdirName))
            {
                throw new ArgumentException("IIS virtual directory is empty", "vdirName");
            }

            if (String.IsNullOrEmpty(targetDirName))
            {
                throw new ArgumentException("Target directory on file system is empty string", "targetDirName");
            }

            // The directory is checked before any account is created, so a missing directory
            // leaves no side effects.
            if (!FileUtils.IsDirectoryExists(targetDirName))
            {
                throw new DirectoryNotFoundException("Specified directory " + targetDirName + " does not exist", new DirectoryNotFoundException(targetDirName));
            }

            if (!User.Exists(login))
            {
                User.Add(login, password, targetDirName, "Contoso Panel Miration Manager temporary user");
            }

            // Adds a read rule for login that files and subdirectories inherit; see
            // grantAccessRights.
            grantAccessRights(login, targetDirName);

			// Web.config hacks for access to Web Data Only sites
			// ===  start ===
            OperatingSystem osInfo = Environment.OSVersion;
			// Runs only when the platform is not Unix and the OS major version is 6.
			// deployWebConfig must come first because the grant that follows also sets the ACL of
			// that web.config file.
			if (osInfo.Platform != PlatformID.Unix && osInfo.Version.Major == 6)
			{
				deployWebConfig(targetDirName);
				grantAccessRightsToPsaadm(targetDirName);
			}
			// === end ===

            createVDir(s_zalnotorControlPanelSiteId, vdirName, targetDirName);
        }

        /// <summary>
        /// Only the arguments are validated here. Each teardown step's failure is caught and passed
        /// to Logger.IgnoreError, so this call does not fail because a step failed.
        /// </summary>
        public void UnPublishDirectory(string login, string vdirName, string targetDirName)
        {
            if (String.IsNullOrEmpty(login))
            {
                throw new ArgumentException("System user login is empty", "login");
            }

            if (String.IsNullOrEmpty(vdirName))
            {
                throw new ArgumentException("IIS virtual directory is empty", "vdirName");
            }

            if (String.IsNullOrEmpty(targetDirName))
            {
                throw new ArgumentException("Target directory on file system is empty string", "targetDirName");
            }

            unpublishDirectory(login, vdirName, targetDirName);
        }

	    /// <summary>
	    /// Each step has its own try block, so a failure in one does not skip the rest. The virtual
	    /// directory goes first, then the ACL entries if the directory still exists, then the
	    /// account. CleanupSystem can pass a null login; revokeAccessRights then throws
	    /// ArgumentException, which is logged.
	    /// </summary>
	    private static void unpublishDirectory(string login, string vdirName, string targetDirName)
	    {
            try
            {
                removeVDir(s_zalnotorControlPanelSiteId, vdirName);
                Logger.Debug("Virtual directory removed");
            }
            catch (Exception e)
            {
                Logger.IgnoreError(String.Format("Unable to remove IIS virtual directory {0} from site {1}", vdirName, c_zalnotorSiteName), e);
            }

            try
            {
                // ACL changes are skipped when the directory is gone, because DirectorySecurity
                // has to read the existing ACL of the path.
                if (Directory.Exists(targetDirName ))
                {
                    try
                    {
                        revokeAccessRights(login, targetDirName);
                        Logger.Debug("User access revoked");
                    }
                    catch (Exception e)
                    {
                        Logger.IgnoreError(String.Format("Unable to revoke {0} user access from {1}", login, targetDirName), e);
                    }
                    
					try
					{
                        OperatingSystem osInfo = Environment.OSVersion;
			            // Uses the same version check as PublishDirectory, so the c_psaadmLogin
			            // rule is only revoked where it could have been granted.
			            if (osInfo.Platform != PlatformID.Unix && osInfo.Version.Major == 6)
			            {
                            revokeAccessRightsToPsaadm(targetDirName);
                            Logger.Debug("psaadm access revoked");
                        }
					}
					catch (Exception e)
					{
						Logger.IgnoreError(String.Format("Unable to revoke {0} user access from {1}", c_psaadmLogin, targetDirName), e);
					}
                }
            }
            catch (Exception e)
            {
                Logger.IgnoreError(String.Format("Unable to revoke system users access from {0}", targetDirName), e);
            }

            try
            {
                // Runs even when the earlier steps failed, so deleting the account does not depend
                // on the vdir or ACL outcome.
                User.Delete(login);
                Logger.Debug("User removed");
            }
            catch (Exception e)
            {
                Logger.IgnoreError(String.Format("Unable remove system user {0}", login), e);
            }
	    }

        /// <summary>
        /// Collects leftover pmm-prefixed virtual directories under the site's ROOT. Each is paired
        /// with its target path and with a pmm-prefixed local account holding an ACL entry there,
        /// and then unpublished. The scan finishes before any removal, so metabase children are not
        /// changed while they are being enumerated. Every failure is logged and swallowed.
        /// </summary>
        public static void CleanupSystem()
        {
            try
            {
                Dictionary<string, string> directoryToVdirMapping = new Dictionary<string, string>();
                Dictionary<string, string> vdirToUserMapping = new Dictionary<string, string>();

                // запросим список публикаций
                using (DirectoryEntry directoryEntry = new DirectoryEntry("IIS://localhost/W3SVC/" + s_zalnotorControlPanelSiteId.ToString() + "/ROOT"))
                {
                    foreach (DirectoryEntry de in directoryEntry.Children)
                    {
                        try
                        {
                            // Only IIsWebVirtualDir children whose names start with pmm qualify,
                            // compared case-insensitively; this is the prefix CreateFileSystem
                            // gives to vdir names.
                            if (de.SchemaClassName == "IIsWebVirtualDir"
                                && de.Name.StartsWith("pmm", StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.Debug(String.Format("Found virtual directory to cleanup {0}", de.Name));

                                string target = de.Properties["Path"].Value.ToString();
                                Logger.Debug(String.Format("Virtual directory target {0}", target));

                                // A vdir whose target no longer exists is never recorded, so it is
                                // left in place.
                                if (Directory.Exists(target))
                                {
                                    // Keyed by vdir name, with the target path as the value.
                                    directoryToVdirMapping[de.Name] = target;

                                    DirectoryInfo directoryInfo = new DirectoryInfo(target);
                                    DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();

                                    // Both explicit and inherited rules are returned, with
                                    // identities translated to NTAccount.
                                    foreach (FileSystemAccessRule rule in directorySecurity.GetAccessRules(true, true, typeof(NTAccount)))
                                    {
                                        Logger.Debug(rule.IdentityReference.ToString());
                                        NTAccount ntAccount = rule.IdentityReference as NTAccount;
                                        // Path.GetFileName drops the machine or domain part, so
                                        // HOST\pmm0123 becomes pmm0123 for the prefix and
                                        // existence tests, but the full HOST\pmm0123 is what gets
                                        // stored. If several accounts match, the last one wins.
                                        if (ntAccount != null &&
                                            Path.GetFileName(ntAccount.ToString()).StartsWith("pmm", StringComparison.OrdinalIgnoreCase) &&
                                            User.Exists(Path.GetFileName(ntAccount.ToString())))
                                        {
                                            Logger.Debug(String.Format("System user {0}", ntAccount.ToString()));
                                            vdirToUserMapping[de.Name] = ntAccount.ToString();
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.IgnoreError(e);
                        }
                    }
                }

                foreach (string vdirName in directoryToVdirMapping.Keys)
                {
                    try
                    {
                        string login;
                        // login stays null when no account was matched. unpublishDirectory still
                        // removes the vdir and logs any failure in the account steps.
                        vdirToUserMapping.TryGetValue(vdirName, out login);
                        unpublishDirectory(login, vdirName, directoryToVdirMapping[vdirName]);
                    }
                    catch (Exception e)
                    {
                        Logger.IgnoreError("Unable to unpublish virtual directory " + vdirName, e);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.IgnoreError(e);
            }
        }

        #region Helper functions

        /// <summary>
        /// Scans the W3SVC children for an IIsWebServer entry whose ServerComment values include
        /// serverComment, and returns that entry's name as the site id. IndexOf on a property
        /// collection matches whole values, not substrings. Returns 0 when nothing matches.
        /// </summary>
        private static int getSiteIdByServerComment(string serverComment)
        {
            if (null == serverComment)
            {
                throw new ArgumentNullException("serverComment");
            }

            if (String.Empty == serverComment)
            {
                throw new ArgumentException("serverComment is empty string");
            }

            using (DirectoryEntry directoryEntry = new DirectoryEntry("IIS://localhost/W3SVC"))
            {
                foreach (DirectoryEntry de in directoryEntry.Children)
                {
                    if (-1 != de.Properties[IISObjectProperties.KeyType].IndexOf("IIsWebServer")
                        && -1 != de.Properties[IISWebServerProperties.ServerComment].IndexOf(serverComment))
                    {
                        return Int32.Parse(de.Name);
                    }
                }
            }

            return 0;
        }


        /// <summary>
        /// Each call creates a new COM object and sets its two properties through interop before it
        /// is handed to setDeProperty.
        /// </summary>
        private static MimeMapClass createMimeMapInstance(string extension, string mimeType)
        {
            MimeMapClass mimeMap = new MimeMapClass();
            mimeMap.Extension = extension;
            mimeMap.MimeType = mimeType;
            return mimeMap;
        }

        /// <summary>
        /// Returns false and leaves the entry alone when the vdir already exists; returns true once
        /// a commit succeeds. A COMException is retried for up to 5 attempts with 1 s pauses. A
        /// FileLoadException from CommitChanges is retried inside an attempt up to 200 times, 300
        /// ms apart, which is about 60 s of sleeping.
        /// </summary>
        private static bool createVDir(int siteId, string vdirName, string vdirTarget)
        {
            if (null == vdirName)
            {
                throw new ArgumentNullException("vdirName");
            }

            if (String.Empty == vdirName)
            {
                throw new ArgumentException("vdirName is empty string");
            }

            if (null == vdirTarget)
            {
                throw new ArgumentNullException("vdirTarget");
            }

            if (String.Empty == vdirTarget)
            {
                throw new ArgumentException("vdirTarget is empty string");
            }

            if (isDirectoryEntryExists(getFullVDirName(siteId, vdirName)))
            {
                return false;
            }

            // In some cases creation of vdir causes error 0x800750e0 (The system cannot open the device or file requested by the subsystem.)
            // in this case we can try several times to do this
            for (int attempt = 0; attempt < 5; ++attempt)
            {
                try
                {
                    using (DirectoryEntry serverDirEntry = new DirectoryEntry("IIS://localhost/W3SVC/" + siteId.ToString() + "/ROOT"))
                    {
                        using (DirectoryEntry vdirEntry = serverDirEntry.Children.Add(vdirName, "IIsWebVirtualDir"))
                        {
                            // чистим всё что можно
                            setDeProperty(vdirEntry, IISWebVirtualDirProperties.Path, vdirTarget);
                            // The numeric flag values are written unchanged. setDeProperty
                            // replaces any value already cached for each property.
                            setDeProperty(vdirEntry, IISWebVirtualDirProperties.AuthFlags, 4);
                            setDeProperty(vdirEntry, IISWebVirtualDirProperties.AccessSSLFlags, 8);
                            setDeProperty(vdirEntry, IISWebVirtualDirProperties.AccessFlags, 513);
                            // The literal exceeds Int32.MaxValue, so C# types it as uint before it
                            // is boxed.
                            setDeProperty(vdirEntry, IISWebVirtualDirProperties.DirBrowseFlags, 2147483648);
                            setDeProperty(vdirEntry, IISWebVirtualDirProperties.DontLog, 1);
                            setDeProperty(vdirEntry, IISWebVirtualDirProperties.ContentIndexed, 0);
                            setDeProperty(vdirEntry, IISWebVirtualDirProperties.HttpExpires, String.Empty);
                            // After this the MimeMap list holds a single mapping, for extension
                            // .*.
                            vdirEntry.Properties[IISWebVirtualDirProperties.MimeMap].Clear();
                            setDeProperty(vdirEntry, IISWebVirtualDirProperties.MimeMap, createMimeMapInstance(".*", "application/octet-stream"));
                            // These lists are emptied only in the entry's property cache; nothing
                            // reaches the metabase until CommitChanges.
                            vdirEntry.Properties[IISWebVirtualDirProperties.ScriptMaps].Clear();
                            vdirEntry.Properties[IISWebVirtualDirProperties.HttpCustomHeaders].Clear();
                            vdirEntry.Properties[IISWebVirtualDirProperties.DefaultDoc].Clear();

                            // CommitChanges writes every cached property at once. On a
                            // FileLoadException it waits 300 ms and retries, and rethrows on the
                            // 200th failure, when count is 199.
                            for (int count = 0; count < 200; ++count)
                            {
                                try
                                {
                                    vdirEntry.CommitChanges();
                                    break;
                                }
                                catch (FileLoadException ex)
                                {
                                    if (count == 199)
                                    {
                                        throw;
                                    }

                                    Logger.IgnoreError(ex);
                                    Thread.Sleep(300);
                                }
                            }
                        }
                    }
                }
                catch (FileLoadException )
                {
                    // A FileLoadException leaves createVDir at once, with no further attempts.
                    throw;
                }
                catch (COMException ex)
                {
                    // Attempts run from 0 to 4. The fifth COMException propagates; earlier ones
                    // are logged and retried after 1 s.
                    if (attempt == 4)
                    {
                        throw;
                    }

                    Logger.IgnoreError(ex);
                    Thread.Sleep(1000);
                    continue;
                }

                // Reached only after a successful commit, and it ends the attempt loop.
                break;
            }

            return true;
        }

        /// <summary>
        /// Returns without doing anything when the entry is missing or its existence check fails.
        /// DeleteTree removes the vdir and any child entries. COMException and FileLoadException
        /// get up to 3 attempts, 1 s apart; any other exception propagates at once.
        /// </summary>
        private static void removeVDir(int siteId, string vdirName)
        {
            if (null == vdirName)
            {
                throw new ArgumentNullException("vdirName");
            }

            if (String.Empty == vdirName)
            {
                throw new ArgumentException("vdirName is empty string");
            }

            string entryPath = getFullVDirName(siteId, vdirName);
            Logger.Debug("Removing " + entryPath);
            if (!isDirectoryEntryExists(entryPath))
            {
                return;
            }

            for (int attempt = 0; attempt < 3; ++attempt)
            {
                try
                {
                    using (DirectoryEntry serverDirEntry = new DirectoryEntry(entryPath))
                    {
                        serverDirEntry.DeleteTree();
                    }
                }
                catch (Exception e)
                {
                    if (e is COMException || e is FileLoadException)
                    {
                        if (attempt == 2)
                        {
                            throw;
                        }

                        Logger.IgnoreError(e);
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        throw;
                    }

                    continue;
                }

                break;
            }
        }

        private static string getFullVDirName(int siteId, string vdirName)
        {
            return String.Format(@"IIS://localhost/W3SVC/{0}/ROOT/{1}", siteId, vdirName.TrimStart('/'));
        }
        
        /// <summary>
        /// Reads the access section of the current ACL, removes every allow rule for login and
        /// writes the ACL back. The Read right in the template rule does not limit what
        /// RemoveAccessRuleAll removes.
        /// </summary>
        private static void revokeAccessRights(string login, string home)
        {
            if (String.IsNullOrEmpty(login))
            {
                throw new ArgumentException("Login is empty", "login");
            }

            if (String.IsNullOrEmpty(home))
            {
                throw new ArgumentException("User home directory is empty", "home");
            }

            DirectorySecurity ds = new DirectorySecurity(home, AccessControlSections.Access);            
            ds.RemoveAccessRuleAll(new FileSystemAccessRule(login, FileSystemRights.Read, AccessControlType.Allow));
            Directory.SetAccessControl(home, ds);
        }

        /// <summary>
        /// Adds to the existing ACL a read rule for login that files and subdirectories inherit,
        /// then writes the ACL back to the directory.
        /// </summary>
        private static void grantAccessRights(string login, string home)
        {
            if (String.IsNullOrEmpty(login))
            {
                throw new ArgumentException("Login is empty", "login");
            }

            if (String.IsNullOrEmpty(home))
            {
                throw new ArgumentException("User home directory is empty", "home");
            }

            DirectorySecurity ds = new DirectorySecurity(home, AccessControlSections.Access);
            ds.AddAccessRule(new FileSystemAccessRule(login, FileSystemRights.Read, InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(home, ds);
        }

		/// <summary>
		/// Skips directories whose path starts with MigratorConfig.ZalnotorInstallDir. The
		/// directory rule has no inheritance flags, so it covers only the directory itself, and
		/// web.config needs its own rule. That file must already exist, because FileSecurity reads
		/// its current ACL.
		/// </summary>
		private static void grantAccessRightsToPsaadm(string directory)
		{
			if (directory.StartsWith(MigratorConfig.ZalnotorInstallDir))
			{
                return;
            }

			NTAccount psaadm = new NTAccount(c_psaadmLogin);

            DirectorySecurity directoryACL = new DirectorySecurity(directory, AccessControlSections.Access);
            directoryACL.AddAccessRule(new FileSystemAccessRule(psaadm, FileSystemRights.Read, AccessControlType.Allow));
            Directory.SetAccessControl(directory, directoryACL);

            string webConfigFile = Path.Combine(directory, c_webConfigFilename);
            FileSecurity fileACL = new FileSecurity(webConfigFile, AccessControlSections.Access);
            fileACL.AddAccessRule(new FileSystemAccessRule(psaadm, FileSystemRights.Read, AccessControlType.Allow));
            File.SetAccessControl(webConfigFile, fileACL);
		}

		/// <summary>
		/// Reverses grantAccessRightsToPsaadm with the same install-directory exclusion. All allow
		/// rules for the account are removed from the directory, and then from web.config only if
		/// that file is present.
		/// </summary>
		private static void revokeAccessRightsToPsaadm(string directory)
		{
			if (directory.StartsWith(MigratorConfig.ZalnotorInstallDir))
			{
				return;
			}

            NTAccount psaadm = new NTAccount(c_psaadmLogin);

            DirectorySecurity directoryACL = new DirectorySecurity(directory, AccessControlSections.Access);
            directoryACL.RemoveAccessRuleAll(new FileSystemAccessRule(psaadm, FileSystemRights.FullControl, AccessControlType.Allow));
            Directory.SetAccessControl(directory, directoryACL);

            string webConfigFile = Path.Combine(directory, c_webConfigFilename);
            if (!FileUtils.IsFileExists(webConfigFile))
            {
                return;
            }

            FileSecurity fileACL = new FileSecurity(webConfigFile, AccessControlSections.Access);
            fileACL.RemoveAccessRuleAll(new FileSystemAccessRule(psaadm, FileSystemRights.FullControl, AccessControlType.Allow));
            File.SetAccessControl(webConfigFile, fileACL);
		}

        /// <summary>
        /// Copies the embedded web.config into the directory in 4096-byte chunks until Read returns
        /// 0. FileMode.Create replaces any web.config already there.
        /// </summary>
        private void deployWebConfig(string targetDirName)
        {
            using (Stream stream = s_currentAssembly.GetManifestResourceStream(c_webConfigResourceName))
            {
                using (FileStream fileStream = File.Open(Path.Combine(targetDirName, c_webConfigFilename), FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = new byte[c_bufferSize];
                    int bytesRead;
                    while ((bytesRead = stream.Read(bytes, 0, c_bufferSize)) > 0)
                    {
                        fileStream.Write(bytes, 0, bytesRead);
                    }
                }
            }
        }

        /// <summary>
        /// A COMException from the check is logged and reported as false, so callers treat an
        /// unreachable metabase path as missing.
        /// </summary>
        private static bool isDirectoryEntryExists(string path)
        {
            if (null == path)
            {
                throw new ArgumentNullException("path");
            }

            if (String.Empty == path)
            {
                throw new ArgumentException("path is empty string");
            }

            try
            {
                return DirectoryEntry.Exists(path);
            }
            catch (COMException e)
            {
                Logger.IgnoreError(e);
                return false;
            }
        }

        /// <summary>
        /// Clears the property's cached values, then adds a collection argument element by element
        /// as a multi-valued property and anything else as a single value. A string is not an
        /// ICollection, so String.Empty is stored as one empty value. Nothing is saved until the
        /// caller commits the entry.
        /// </summary>
        private static void setDeProperty(DirectoryEntry entry, string propertyName, object value)
        {
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }

            if (propertyName == null)
            {
                throw new ArgumentNullException("propertyName");
            }

            if (propertyName == String.Empty)
            {
                throw new ArgumentException("propertyName is empty string");
            }

            entry.Properties[propertyName].Clear();

            if (value is System.Collections.ICollection)
            {
                foreach (object subValue in (System.Collections.ICollection)value)
                {
                    entry.Properties[propertyName].Add(subValue);
                }
            }
            else
            {
                entry.Properties[propertyName].Add(value);
            }
        }
        #endregion
    }
}
