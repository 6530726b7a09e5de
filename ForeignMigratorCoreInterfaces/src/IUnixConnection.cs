using System.Collections;

namespace ForeignMigratorCore
{
    /// <summary>
    /// IUnixConnection provides Unix connection interface
    /// It is client for Unix part of scout
    /// Provides all methods required for Unix host from the other 
    /// (non Unix from example Zalnotor) side  
    /// </summary>
    public interface IUnixConnection
    {
        /**
         * Checks connection between local host and remote Unix host already established, 
         * and all r/w operation will be executed on remote host 
         * @return true if connection availible
         */
        bool CheckConnection();
        /**
         * Checks id path is a directory
         */
        bool IsDirectory(string unixFilePath);
        /**
         * Checks id path is a file
         */
        bool FileExists(string unixFilePath);
        /**
         * Creates directory on the remote host
         * @param unixDir a directory on the remote Unix-based host
         */
        bool CreateDirectory(string unixDir);
        /**
         * Makes copy of the local file on the remote Unix-based host
         * @param winFilePath a path to any Windows-based file
         * @param unixFilePath a path to remote Unix-based file
         * @param isBinary if is true then file making as binary
         */
        bool SendFile(string winFilePath, string unixFilePath, bool isBinary);
        /**
         * Sends text file to remote host
         * @param textFileContent content of file will be created on the remote host 
         * @param unixFilePath a path to remote Unix-based file
         * @param isBinary if is true then file making as binary 
         */
        bool SendTextToFile(string textFileContent, string unixFilePath, bool isBinary);
        /**
         * Makes copy of remote file on the local host
         * @param unixFilePath a path to remote Unix-based file
         * @param winFilePath a path to local Windows-based file
         */
        bool ReceiveFile(string unixFilePath, string winFilePath);
        /**
         * Receives text from remote file
         * @param unixFilePath a path to remote Unix-based file
         * @return file content
         */
        string ReceiveTextFromFile(string unixFilePath);

        /// <summary>
        /// Gets files on the remote host 
        /// </summary>
        /// <param name="unixFilePath">Source directory - unixFilePath is a remote Unix-based directory</param>
        /// <param name="files">Files - array with files</param>
        /// <param name="dirs">Directories - array with directories</param>
        void GetDirectoryFiles(string unixFilePath, out ArrayList files, out ArrayList dirs);
        /**
         * Removes file on the remote host
         * @param unixFilePath a path to remote Unix-based file
         */
        bool RemoveFile(string unixFilePath);
        /**
         * Removes directory on the remote host
         * @param unixFilePath a path to remote Unix-based directory
         */
        bool RemoveDirectory(string unixFilePath);
        /**
         * Executes perl script on the remote unix-based host
         * @param unixFilePath path to remote scipt file
         * @param args arguments for executed script
         * @return result of executed script
         */
        string ExecutePerlScriptRemotely(string unixFilePath, string args);
        /**
         * Executes perl script on the remote unix-based host asynchronously
         * @param unixFilePath path to remote scipt file
         * @param args arguments for executed script
         */
        void ExecutePerlScriptRemotelyAsync(string unixFilePath, string args);
        /**
         * Executes perl script on the local windows-based host
         * localy copy of remote automatically will be removed
         * @param winScriptPath path to local scipt file for executing
         * @return result of executed script
         */
        string ExecutePerlScript(string winScriptPath);
        /**
         * Gets directory size
         * @param unixFilePath a directory on the remote host
         */
        int GetDirectorySize(string unixFilePath);
        /**
         * Gets file size
         * @param unixFilePath a path to remote Unix-based file
         */
        int GetFileSize(string unixFilePath);
        /**
         * Extracts file
         * @param archiveFilename a path to remote Unix-based archive file
         * @param destinationDir directory where archive will be extracted
         */
        void ExtractArchive(string archiveFilename, string destinationDir);
    }
}
