/*
 * kernel32 wrapper for closing handles (logon tokens), the one member that the agent calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Legacy.Kernel
{
    public static class Handle
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
