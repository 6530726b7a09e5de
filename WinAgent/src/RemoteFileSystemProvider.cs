/*
 * Creates and releases the transport through which a dump directory on this machine is read. For
 * HTTPS it makes up a throwaway account, password and IIS virtual directory name, and publishes
 * the dump directory through HttpsRemoteFileSystemProvider. It returns settings that carry the
 * resulting URL and credentials, and releasing those settings removes the publication. Direct
 * access needs no setup or teardown.
 */
using System;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace WinAgent
{
    public sealed class RemoteFileSystemProvider : MarshalByRefObject, IRemoteFileSystemProvider
    {
        public FileSystemSettings CreateFileSystem(FileSystemCreationArgs args)
        {
            Logger.Debug(string.Format("Creating FS for {0}", args.FileSystemType));
            switch (args.FileSystemType)
            {
                case RemoteFileSystemType.Https:
                    // The login is pmm plus 14 lowercase hex digits from a new GUID, 17 characters
                    // in all. The loop draws a new name while that account already exists.
                    // CleanupSystem looks for the pmm prefix.
                    string login = "pmm" + Guid.NewGuid().ToString("N").ToLower().Substring(0, 14);
                    while (Legacy.Advapi32.User.Exists(login))
                    {
                        login = "pmm" + Guid.NewGuid().ToString("N").ToLower().Substring(0, 14);
                    }

                    string password = Password.GenerateRandomString(10);
                    // The vdir name uses all 32 hex digits, making it 35 characters long.
                    string vdir = "pmm" + Guid.NewGuid().ToString("N").ToLower();

                    Logger.Debug("Login", login);
                    Logger.Debug("VDir", vdir);
                    HttpsRemoteFileSystemProvider provider = new HttpsRemoteFileSystemProvider();
                    provider.PublishDirectory(login, password, vdir, args.DumpDescription.m_RemoteNativeDumpDirectory.Replace('/', '\\'));
                    Logger.Debug("Content published");

                    UriBuilder uriBuilder = new UriBuilder(Uri.UriSchemeHttps, args.DumpDescription.m_ConnectionParameters.m_HostName) { Port = 8443, Path = vdir };
                    Logger.Debug("Url to access", uriBuilder.ToString());
                    return new HttpsFileSystemSettings(args.DumpDescription, uriBuilder.Uri, login, password);
                case RemoteFileSystemType.DirectAccess:
                    return new DirectAccessFileSystemSettings(args.DumpDescription);
                default:
                    throw new InvalidOperationException(string.Format("Unsupported transport type '{0}'", args.FileSystemType));
            }
        }

        public void ReleaseFileSystem(FileSystemSettings fsSettings)
        {
            Logger.Debug(string.Format("Releasing FS for {0}", fsSettings.FileSystemType));
            switch (fsSettings.FileSystemType)
            {
                case RemoteFileSystemType.Https:
                    HttpsRemoteFileSystemProvider provider = new HttpsRemoteFileSystemProvider();
                    HttpsFileSystemSettings settings = (HttpsFileSystemSettings)fsSettings;
                    // Uri.AbsolutePath gives the vdir name with a leading slash, such as
                    // /pmm<hex>. getFullVDirName trims that slash when it builds the metabase
                    // path.
                    provider.UnPublishDirectory(settings.Login, settings.Uri.AbsolutePath, fsSettings.PathToDump);
                    break;
                case RemoteFileSystemType.DirectAccess:
                    break;
                default:
                    throw new InvalidOperationException(string.Format("Unsupported transport type '{0}'", fsSettings.FileSystemType));
            }            
        }
    }
}
