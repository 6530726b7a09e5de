/*
 * Checks that a user name and password belong to a Windows administrator by logging on with them
 * and testing the resulting token against the built-in Administrators role.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.InteropServices;
using ForeignMigratorCore;
using Legacy.Advapi32;
using Legacy.Kernel;
using System.Security.Principal;
using ForeignMigratorCore.Logger;
using Logger = ForeignMigratorCore.Logger;
using System.ComponentModel;

namespace WinAgent
{
    public sealed class CredentialsChecker : MarshalByRefObject, ICredentialsChecker
    {
        #region ICredentialsChecker implementation
        public void checkCredentials(string user, string password)
        {
            // A failed logon throws InvalidUserLoginPasswordException, and a valid account without
            // administrator rights throws UserIsNotAdministratorException. A normal return means
            // both checks passed.
            IntPtr hToken = IntPtr.Zero;
            try
            {
                if (!Security.LogonUser(
                        user,
                        null,
                        password,
                        Security.LOGON32_LOGON_INTERACTIVE,
                        Security.LOGON32_PROVIDER_DEFAULT, out hToken))
                {
                    // The Win32 error is read immediately after the failed call, before other
                    // calls can overwrite the last error.
                    Logger.Logger.Error(new Win32Exception(Marshal.GetLastWin32Error()).Message);
                    throw new InvalidUserLoginPasswordException();
                }
                using (WindowsIdentity wiId = new WindowsIdentity(hToken))
                {
                    WindowsPrincipal wpPrincipal = new WindowsPrincipal(wiId);
                    if (!wpPrincipal.IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        throw new UserIsNotAdministratorException();
                    }
                }
            }
            finally
            {
                // The token handle is closed on every path, including both exception cases.
                if (hToken != IntPtr.Zero)
                {
                    Handle.CloseHandle(hToken);
                }
            }
        }
        #endregion
    }
}
