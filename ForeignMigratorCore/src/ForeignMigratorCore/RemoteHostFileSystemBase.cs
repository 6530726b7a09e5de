/*
 * Files of another Windows host reached through its administrative share: a path C:\x on the host
 * becomes \\host\C$\x, with a connection made under the given user. On the local host (an empty
 * name, "localhost", "." or this machine's name) paths are used as they are.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ForeignMigratorCore
{
    public abstract class RemoteHostFileSystemBase
    {
        protected readonly string hostName;
        protected readonly bool workInLocalMachine;
        private readonly string m_user;
        private readonly string m_password;
        private bool m_connected = false;

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NETRESOURCE netResource, string password, string userName, uint flags);

        private const uint RESOURCETYPE_DISK = 1;

        protected RemoteHostFileSystemBase(string hostName, string user, string password)
        {
            this.hostName = hostName;
            m_user = user;
            m_password = password;
            workInLocalMachine = hostName == null || hostName == String.Empty || hostName == "."
                || String.Compare(hostName, "localhost", true) == 0
                || String.Compare(hostName, Environment.MachineName, true) == 0;
        }

        /// <summary>
        /// C:\dir\file gives \\host\C$\dir\file; the share is connected on first use.
        /// </summary>
        protected string BuildRemotePath(string path)
        {
            if (path.Length < 2 || path[1] != ':')
                throw new ArgumentException(String.Format("'{0}' is not an absolute path with a drive", path));
            string share = String.Format(@"\\{0}\{1}$", hostName, path[0]);
            if (!m_connected)
            {
                NETRESOURCE resource = new NETRESOURCE();
                resource.dwType = RESOURCETYPE_DISK;
                resource.lpRemoteName = share;
                int result = WNetAddConnection2(ref resource, m_password, m_user, 0);
                if (result != 0)
                    throw new Win32Exception(result);
                m_connected = true;
            }
            return share + path.Substring(2);
        }

        public abstract void Copy(string src, bool localSrc, string dest, bool localDest, bool overwrite);
        public abstract void Copy(string src, string dest, bool overwrite);
        public abstract bool Exists(string path, bool local);
        public abstract bool Exists(string path);
        public abstract void Delete(string path, bool local);
        public abstract void Delete(string path);
    }
}
