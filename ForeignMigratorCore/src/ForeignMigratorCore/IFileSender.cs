/*
 * Contract for checking, listing and opening files and directories addressed by remote names, plus
 * a short-name lookup for a directory.
 */
using System.IO;

namespace ForeignMigratorCore
{
    public interface IFileSender
    {
        bool ExistsFile(string remoteFileName);
        bool ExistsDirectory(string remoteDirectoryName);
        string DirectoryShortName(string remoteDirectoryName);
        FileStream GetStream(string remoteFileName);
        string[] GetFiles(string remoteDirectoryName);
        string[] GetDirectories(string remoteDirectoryName);
    }
}
