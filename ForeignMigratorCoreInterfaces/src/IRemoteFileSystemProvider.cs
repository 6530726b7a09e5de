namespace ForeignMigratorCore
{
    /// <summary>
    /// IRemoteFileSystemProvider interface, implementation returns IRemoteFileSystem object 
    /// </summary>
    public interface IRemoteFileSystemProvider
    {
        FileSystemSettings CreateFileSystem(FileSystemCreationArgs args);
        void ReleaseFileSystem(FileSystemSettings fsSettings);
    }
}
