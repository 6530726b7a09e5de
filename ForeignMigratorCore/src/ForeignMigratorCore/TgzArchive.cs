/*
 * Packs files or directory trees into gzip-compressed tar archives and unpacks them, calling
 * SharpZipLib entirely through reflection. A static constructor loads the library once and caches
 * its types. Each instance holds at most one open archive: a file stream wrapped in a gzip stream
 * wrapped in a tar archive. Callers open with CreateOutputTgzArchive or CreateInputTgzArchive, add
 * entries or extract, and finish with CloseTgzArchive, or they use the one-call helpers that run
 * that sequence; every public method sends exceptions, its own argument checks included, to
 * Msc.HandleException.
 */
using System;
using System.IO;
using System.Reflection;

namespace ForeignMigratorCore
{
    public class TgzArchive : IDisposable
    {
        /// <summary>
        /// Looks for the library in the work directory first, then in the bin directory. Any
        /// exception here makes the type initializer throw TypeInitializationException, and every
        /// later use of the class in the process fails the same way.
        /// </summary>
        static TgzArchive()
        {
            string sharpZipLibAssemblyPath = Path.Combine(MigratorConfig.WorkDirectory, "ICSharpCode.SharpZipLib.dll");
            if (!FileUtils.IsFileExists(sharpZipLibAssemblyPath))
                sharpZipLibAssemblyPath = Path.Combine(MigratorConfig.ZalnotorBinDir, "ICSharpCode.SharpZipLib.dll");

            s_sharpZipLibAsm = AssemblyLoader.LoadAssembly(sharpZipLibAssemblyPath);
            s_gzipOutputStreamType = s_sharpZipLibAsm.GetType("ICSharpCode.SharpZipLib.GZip.GZipOutputStream");
            s_gzipInputStreamType = s_sharpZipLibAsm.GetType("ICSharpCode.SharpZipLib.GZip.GZipInputStream");
            s_tarArchiveType = s_sharpZipLibAsm.GetType("ICSharpCode.SharpZipLib.Tar.TarArchive");
            s_tarEntryType = s_sharpZipLibAsm.GetType("ICSharpCode.SharpZipLib.Tar.TarEntry");
            s_tarBufferType = s_sharpZipLibAsm.GetType("ICSharpCode.SharpZipLib.Tar.TarBuffer");
            // Read once from the library's public static field and passed to every
            // CreateInputTarArchive and CreateOutputTarArchive call.
            s_defaultBlockFactor = (int)s_tarBufferType.InvokeMember("DefaultBlockFactor", BindingFlags.Static | BindingFlags.Public | BindingFlags.GetField, null, null, null);
        }

        /// <summary>
        /// Once an output archive is open this holds the gzip wrapper, not the raw file stream;
        /// m_inputStream does the same on input.
        /// </summary>
        private Stream m_outStream = null;
        private Stream m_inputStream = null;
        /// <summary>
        /// The TarArchive instance created by reflection; non-null means an archive is open.
        /// </summary>
        private object m_tarArchive = null;

        #region // statics

        private static Assembly s_sharpZipLibAsm;

        // Class GZipOutputStream
        private static Type s_gzipOutputStreamType;

        // Class GZipInputStream
        private static Type s_gzipInputStreamType;

        // Class TarArchive
        private static Type s_tarArchiveType;

        // Class TarEntry
        private static Type s_tarEntryType;

        // Class TarBuffer
        private static Type s_tarBufferType;

        // TarBuffer.DefaultBlockFactor
        private static int s_defaultBlockFactor;
        #endregion

        #region // IDisposable

        /// <summary>
        /// Releases only what is still open, closing the tar archive before the streams, and logs
        /// each item as not closed, so a CloseTgzArchive beforehand leaves nothing to do here. The
        /// fields are nulled, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (m_tarArchive != null)
            {
                FileLog.AddLog("TgzArchive: Tar archive was not closed !!!");
                s_tarArchiveType.InvokeMember(
                    "CloseArchive", // CloseArchive()
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                    null,
                    m_tarArchive,
                    null);

                m_tarArchive = null;
            }

            if (m_outStream != null)
            {
                FileLog.AddLog("TgzArchive: Output stream was not closed !!!");
                m_outStream.Close();
                m_outStream = null;
            }

            if (m_inputStream != null)
            {
                FileLog.AddLog("TgzArchive: Input stream was not closed !!!");
                m_inputStream.Close();
                m_inputStream = null;
            }
        }

        #endregion

        #region // Input/Output

        public void CreateOutputTgzArchive(string archiveFile)
        {
            try
            {
                if (archiveFile == null)
                    throw new ArgumentNullException("archiveFile");

                // Only one output archive per instance: an open stream or archive is rejected, not
                // replaced, and the catch below leaves the archive that was already open alone.
                if (m_outStream != null)
                    throw new MigratorException(CoreLocalization.GetString("ERR_OUTPUT_STREAM_ALREADY_OPENED"));

                if (m_tarArchive != null)
                    throw new MigratorException(CoreLocalization.GetString("ERR_TAR_ARCHIVE_ALREADY_OPENED"));

                m_outStream = File.Create(archiveFile);
                // From here on the file stream can only be reached through the gzip wrapper
                // assigned over it.
                m_outStream = (Stream)Activator.CreateInstance(s_gzipOutputStreamType, m_outStream);
                // Exceptions raised inside a member called through InvokeMember arrive wrapped in
                // TargetInvocationException, and a misspelled member name fails only at run time.
                m_tarArchive = s_tarArchiveType.InvokeMember(
                    "CreateOutputTarArchive", // CreateOutputTarArchive(Stream outstream, int blockFactor)
                    BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static,
                    null,
                    null,
                    new object[] { m_outStream, s_defaultBlockFactor }
                    );
            }
            catch (Exception e)
            {
                // Only a stream this call opened is closed on failure; if the exception came
                // from CreateOutputTarArchive, m_tarArchive was never set.
                if (m_outStream != null && m_tarArchive == null)
                {
                    m_outStream.Close();
                    m_outStream = null;
                }
                Msc.HandleException(e, true, true);
            }
        }

        public void CreateInputTgzArchive(string archiveFile)
        {
            try
            {
                if (archiveFile == null)
                    throw new ArgumentNullException("archiveFile");

                // Unlike the output case, an open archive is closed and replaced instead of
                // rejected.
                if (m_tarArchive != null)
                    CloseTgzArchive();

                m_inputStream = File.OpenRead(archiveFile);
                m_inputStream = (Stream)Activator.CreateInstance(s_gzipInputStreamType, m_inputStream);
                m_tarArchive = s_tarArchiveType.InvokeMember(
                    "CreateInputTarArchive", // CreateInputTarArchive(Stream inputStream, int blockFactor)
                    BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static,
                    null,
                    null,
                    new object[] { m_inputStream, s_defaultBlockFactor }
                    );
            }
            catch (Exception e)
            {
                if (m_inputStream != null)
                {
                    m_inputStream.Close();
                    m_inputStream = null;
                }
                Msc.HandleException(e, true, true);
            }
        }
        #endregion

        #region // TAR

        public void AddFileToTgzArchive(string inputFile, bool recursive, bool absolutePath)
        {
            try
            {
                if (inputFile == null)
                    throw new ArgumentNullException("inputFile");

                // Adding needs an archive opened first; without one this reports an
                // ArgumentNullException named tarArchive.
                if (m_tarArchive == null)
                    throw new ArgumentNullException("tarArchive");

                // With relative paths, RootPath becomes the added directory (recursive) or the
                // file's parent folder, so entry names are taken relative to it. Example: adding
                // C:\data\a.txt without recursion sets C:/data. When absolutePath is true RootPath
                // is left alone, so a value set by an earlier add on the same archive still
                // applies.
                if (!absolutePath)
                {
                    string rootDir = recursive ? inputFile : Path.GetDirectoryName(inputFile);
                    // Backslashes become slashes and trailing slashes are trimmed, matching
                    // tar-style paths.
                    rootDir = rootDir.Replace('\\', '/').TrimEnd('/');

                    s_tarArchiveType.InvokeMember(
                        "RootPath", // RootPath
                        BindingFlags.SetProperty | BindingFlags.Public | BindingFlags.Instance,
                        null,
                        m_tarArchive,
                        new object[] { rootDir });
                }

                // CreateEntryFromFile builds the header from the file on disk; WriteEntry then
                // writes it and descends into subdirectories only when recursive is true.
                object tarEntry = s_tarEntryType.InvokeMember(
                    "CreateEntryFromFile", // CreateEntryFromFile(string fileName)
                    BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static,
                    null,
                    null,
                    new object[] { inputFile }
                    );

                s_tarArchiveType.InvokeMember(
                    "WriteEntry", // "WriteEntry(TarEntry file, bool recurse)
                    BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance,
                    null,
                    m_tarArchive,
                    new object[] { tarEntry, recursive }
                    );
            }
            catch (Exception e)
            {
                Msc.HandleException(e, true, true);
            }
        }

        /// <summary>
        /// Closes the tar archive through CloseArchive, then only clears the stream fields without
        /// closing them, leaving the streams to CloseArchive. If CloseArchive throws, the fields
        /// stay set, so Dispose tries again and logs.
        /// </summary>
        public void CloseTgzArchive()
        {
            try
            {
                if (m_tarArchive != null)
                {
                    s_tarArchiveType.InvokeMember(
                        "CloseArchive", // CloseArchive()
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                        null,
                        m_tarArchive,
                        null);

                    m_tarArchive = null;
                }
                m_outStream = null;
                m_inputStream = null;
            }
            catch (Exception e)
            {
                Msc.HandleException(e, true, true);
            }
        }

        public void CreateTgzArchiveFromSingleFile(string archiveFile, string inputFile, bool absolutePath)
        {
            try
            {
                if (archiveFile == null)
                    throw new ArgumentNullException("archiveFile");

                if (inputFile == null)
                    throw new ArgumentNullException("inputFile");

                // Open, add and close run in that order; the catch closes the archive before the
                // handler sees the exception, so no archive stays open on the instance if that
                // close succeeds.
                CreateOutputTgzArchive(archiveFile);
                AddFileToTgzArchive(inputFile, false, absolutePath);
                CloseTgzArchive();
            }
            catch (Exception e)
            {
                CloseTgzArchive();
                Msc.HandleException(e, true, true);
            } 
        }

        public void CreateTgzArchiveFromDirectory(string archiveFile, string inputDir, bool absolutePath)
        {
            try
            {
                if (archiveFile == null)
                    throw new ArgumentNullException("archiveFile");

                if (inputDir == null)
                    throw new ArgumentNullException("inputDir");

                CreateOutputTgzArchive(archiveFile);
                // Same sequence as the single-file helper, but recursive, with the directory as
                // the added path.
                AddFileToTgzArchive(inputDir, true, absolutePath);
                CloseTgzArchive();
            }
            catch (Exception e)
            {
                CloseTgzArchive();
                Msc.HandleException(e, true, true);
            }
        }

        public void ExtractTgzArchiveContents(string archiveFile, string destDir)
        {
            try
            {
                if (archiveFile == null)
                    throw new ArgumentNullException("archiveFile");

                // destDir is passed to ExtractContents as given, without a null check here.
                CreateInputTgzArchive(archiveFile);
                s_tarArchiveType.InvokeMember(
                    "ExtractContents", // ExtractContents(string destDir)
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                    null,
                    m_tarArchive,
                    new object[] { destDir });

                CloseTgzArchive();
            }
            catch (Exception e)
            {
                CloseTgzArchive();
                Msc.HandleException(e, true, true);
            }
        }
        #endregion
    }
}
