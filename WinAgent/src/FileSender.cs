/*
 * Exposes read-only queries over the local file system to callers in another application domain or
 * process: existence checks, directory listings, a directory's last path segment and an open read
 * stream. Each path method except GetStream rejects null with ArgumentNullException and the empty
 * string with ArgumentException before it hands the path to System.IO.
 */
using System;
using ForeignMigratorCore;
using System.IO;

namespace WinAgent
{
    /// <summary>
    /// Because the class derives from MarshalByRefObject, remote callers hold a proxy, so every
    /// call runs against this machine's disks.
    /// </summary>
    public sealed class FileSender : MarshalByRefObject, IFileSender
    {
        public bool ExistsFile(string remoteFileName)
        {
            if (null == remoteFileName)
            {
                throw new ArgumentNullException("remoteFileName");
            }
            if (String.Empty == remoteFileName)
            {
                throw new ArgumentException("remoteFileName");
            }
            return System.IO.File.Exists(remoteFileName);
        }

        public bool ExistsDirectory(string remoteDirectoryName)
        {
            if (null == remoteDirectoryName)
            {
                throw new ArgumentNullException("remoteDirectoryName");
            }
            if (String.Empty == remoteDirectoryName)
            {
                throw new ArgumentException("remoteDirectoryName");
            }
            return System.IO.Directory.Exists(remoteDirectoryName);
        }

        public string DirectoryShortName(string remoteDirectoryName)
        {
            if (null == remoteDirectoryName)
            {
                throw new ArgumentNullException("remoteDirectoryName");
            }
            if (String.Empty == remoteDirectoryName)
            {
                throw new ArgumentException("remoteDirectoryName");
            }
            // DirectoryInfo.Name is worked out from the path string alone, so C:\dumps\site1 gives
            // site1 even when that directory does not exist.
            return new DirectoryInfo(remoteDirectoryName).Name;
        }

        public FileStream GetStream(string remoteFileName)
        {
            // The file opens for reading only, and other readers may share it while this handle is
            // open. The caller owns the stream and must dispose it to release the file. Null or
            // empty paths surface as FileStream's own exceptions.
            return new FileStream(remoteFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public string[] GetFiles(string remoteDirectoryName)
        {
            if (null == remoteDirectoryName)
            {
                throw new ArgumentNullException("remoteDirectoryName");
            }
            if (String.Empty == remoteDirectoryName)
            {
                throw new ArgumentException("remoteDirectoryName");
            }
            // Returns full paths of the files directly inside the directory; subdirectories are
            // not searched.
            return System.IO.Directory.GetFiles(remoteDirectoryName);
        }

        public string[] GetDirectories(string remoteDirectoryName)
        {
            if (null == remoteDirectoryName)
            {
                throw new ArgumentNullException("remoteDirectoryName");
            }
            if (String.Empty == remoteDirectoryName)
            {
                throw new ArgumentException("remoteDirectoryName");
            }
            return System.IO.Directory.GetDirectories(remoteDirectoryName);
        }
    }
}
