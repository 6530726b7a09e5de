/*
 * Win32 wrappers for logon tokens and local user accounts, only the members that the agent calls:
 * Security.LogonUser (advapi32) and User.Exists/Add/Delete (the NetUser functions of netapi32).
 * They need Windows; under Mono the entry points are missing and the calls throw.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Legacy.Advapi32
{
    public static class Security
    {
        /// <summary>
        /// Logon type 2 is an interactive logon, the kind used for a user at the console.
        /// </summary>
        public const int LOGON32_LOGON_INTERACTIVE = 2;
        /// <summary>
        /// Provider 0 lets the system pick the standard logon provider.
        /// </summary>
        public const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// SetLastError lets callers read the failure reason with Marshal.GetLastWin32Error when
        /// this returns false. On success the token in phToken must be closed, for example with
        /// Handle.CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out IntPtr phToken);
    }

    /// <summary>
    /// Local user accounts of this machine.
    /// </summary>
    public static class User
    {
        private const int NERR_Success = 0;
        private const int NERR_UserNotFound = 2221;
        private const int USER_PRIV_USER = 1;
        private const int UF_SCRIPT = 0x0001;
        private const int UF_DONT_EXPIRE_PASSWD = 0x10000;

        /// <summary>
        /// Sequential Unicode layout mirrors the native USER_INFO_1, so the field order must not
        /// change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct USER_INFO_1
        {
            public string usri1_name;
            public string usri1_password;
            public int usri1_password_age;
            public int usri1_priv;
            public string usri1_home_dir;
            public string usri1_comment;
            public int usri1_flags;
            public string usri1_script_path;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserAdd(string servername, int level, ref USER_INFO_1 buf, out int parm_err);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserDel(string servername, string username);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserGetInfo(string servername, string username, int level, out IntPtr bufptr);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        public static bool Exists(string login)
        {
            IntPtr buf;
            // Level 0 asks for the name only, and a null server means this machine. The buffer is
            // freed whatever the result, since only the return code is used.
            int rc = NetUserGetInfo(null, login, 0, out buf);
            if (buf != IntPtr.Zero)
                NetApiBufferFree(buf);
            if (rc == NERR_Success)
                return true;
            if (rc == NERR_UserNotFound)
                return false;
            // Any code other than success or not-found is a real failure and throws.
            throw new Win32Exception(rc);
        }

        public static void Add(string login, string password, string homeDir, string comment)
        {
            USER_INFO_1 info = new USER_INFO_1();
            info.usri1_name = login;
            info.usri1_password = password;
            // Ordinary user privilege, not administrator.
            info.usri1_priv = USER_PRIV_USER;
            info.usri1_home_dir = homeDir;
            info.usri1_comment = comment;
            // The password of the new account never expires.
            info.usri1_flags = UF_SCRIPT | UF_DONT_EXPIRE_PASSWD;
            int parmErr;
            int rc = NetUserAdd(null, 1, ref info, out parmErr);
            // A login that already exists also fails here and throws.
            if (rc != NERR_Success)
                throw new Win32Exception(rc);
        }

        public static void Delete(string login)
        {
            // Deleting an absent login also throws, so call Exists first where absence is
            // acceptable.
            int rc = NetUserDel(null, login);
            if (rc != NERR_Success)
                throw new Win32Exception(rc);
        }
    }
}
