/*
 * Base class that writes migration data into one XML dump file and reads it back for restore.
 * Subclasses supply the file name, folder and root element, and write through DumpWriter between
 * BeginDump and EndDump, or read through DumpReader between BeginRestore and EndRestore. Each
 * instance keeps at most one open writer and one open reader in fields, so every Begin call must
 * be matched by its End call before it can run again. ZipDumpFile packs the dump into a .tgz
 * archive, and UnzipRestoreFile unpacks one into the restore folder.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

using ForeignMigratorCore.Logger;

namespace ForeignMigratorCore
{
    public abstract class Dumper
    {
        /// <summary>
        /// May be null; DumpFolder and RestoreFolder then fall back to the application base
        /// directory.
        /// </summary>
        private DumpDescription m_dumpDescription;

        protected abstract string DumperFileName { get; }
        protected abstract string DumperFolder { get; }
        protected abstract string DumperRootElement { get; }

        public Dumper(DumpDescription DumpDescription)
        {
            m_dumpDescription = DumpDescription;
        }

        /// <summary>
        /// Non-null means the matching Begin call has run and its End call has not.
        /// </summary>
        private XmlTextReader m_reader = null;
        private XmlTextWriter m_writer = null;

        /// <summary>
        /// Throws if a dump is already open. With Owerwrite false, the elements inside the root of
        /// an existing main dump file are copied into the new file, so new output is appended after
        /// them.
        /// </summary>
        public void BeginDump(bool Owerwrite)
        {
            if (m_writer != null)
            {
                throw new InvalidOperationException("Dump already started!");
            }
            m_writer = createMainDumpFile(Owerwrite);
        }

        /// <summary>
        /// Closes the root element, ends the document and closes the file, after which DumpWriter
        /// throws until BeginDump runs again.
        /// </summary>
        public void EndDump()
        {
            if (m_writer == null)
            {
                throw new InvalidOperationException("Dump do not started!");
            }
            closeMainDumpFile(m_writer);
            m_writer = null;
        }

        public void BeginRestore()
        {
            if (m_reader != null)
            {
                throw new InvalidOperationException("Restore already started!");
            }
            m_reader = createMainRestoreFile();
        }

        public void EndRestore()
        {
            if (m_reader == null)
            {
                throw new InvalidOperationException("Restore do not started!");
            }
            m_reader.Close();
            m_reader = null;
        }

        /// <summary>
        /// Kept across calls, so each search starts at the last number found rather than at 1.
        /// </summary>
        private int m_counter = 1;

        /// <summary>
        /// Example: with Dump1 and Dump2 present, the loop stops at Dump3 and creates it. m_counter
        /// stays 3, so the next call checks Dump3 first and moves on to Dump4. The prefix comes
        /// from UniqueFolderPrefix.
        /// </summary>
        protected string createUniqueFolderInDump()
        {
            string folder;
            while (Directory.Exists(folder = Path.Combine(DumpFolder, UniqueFolderPrefix + m_counter.ToString())))
            {
                m_counter += 1;
            }
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Numbering restarts at 0 on every call and no state is kept: with X0 taken and Prefix X,
        /// X1 is created.
        /// </summary>
        protected string createUniqueFolder(string path, string Prefix)
        {
            int counter = 0;
            string folder;
            do
            {
                folder = Path.Combine(path, Prefix + counter.ToString());
                counter += 1;
            } while (Directory.Exists(folder));
            Directory.CreateDirectory(folder);
            return folder;
        }

        protected XmlTextWriter DumpWriter 
        { get 
            { 
                if(m_writer == null)
                {
                    throw new InvalidOperationException("Call begin dump first!");
                }
                return m_writer;
            }
        }

        protected XmlTextReader DumpReader
        { get 
            {
                if (m_reader == null)
                {
                    throw new InvalidOperationException("Call begin restore first!");
                }
                return m_reader;
            }
        }

        /// <summary>
        /// With SubDirs true, the whole DumpFolder goes into a sibling .tgz. With false, only the
        /// main dump file goes into a .tgz beside it. Either way the source is then removed, and a
        /// failure to delete it is logged and ignored. Any other failure is passed to the shared
        /// handler and rethrown as ApplicationException.
        /// </summary>
        public void ZipDumpFile(bool SubDirs)
        {
            try
            {
                TgzArchive tar = new TgzArchive();

                if(SubDirs)
                {
                    // ChangeExtension on a folder path gives a sibling file name, e.g.
                    // C:\d\Accounts becomes C:\d\Accounts.tgz.
                    string OutputTarFileName = Path.ChangeExtension(DumpFolder, ".tgz");
                    Logger.Logger.Debug(String.Format("Archive directory '{0}' to '{1}'.", DumpFolder, OutputTarFileName));
                    tar.CreateTgzArchiveFromDirectory(OutputTarFileName, DumpFolder, false);
                    try
                    {
                        Directory.Delete(DumpFolder, true);
                    }
                    catch (Exception dirdelex)
                    {
                        Logger.Logger.IgnoreError(dirdelex);
                    }
                } else
                {
                    string OutputTarFileName = Path.ChangeExtension(getMainDumpFile(), ".tgz");
                    Logger.Logger.Debug(String.Format("Dump file '{0}' to '{1}'.", getMainDumpFile(), OutputTarFileName));
                    tar.CreateTgzArchiveFromSingleFile(OutputTarFileName, getMainDumpFile(), false);
                    try
                    {
                        File.Delete(getMainDumpFile());
                    }
                    catch(Exception dirdelex)
                    {
                        Logger.Logger.IgnoreError(dirdelex);
                    }
                }
            }
            catch (Exception ex)
            {
                Msc.HandleException(ex, false, true);
                throw new ApplicationException("Unable to archive dump!");
            }
        }

        /// <summary>
        /// Prefers an archive named after RestoreFolder, as ZipDumpFile makes with SubDirs true,
        /// and otherwise uses one named after the main restore file. Failures are handled and
        /// rethrown the same way as in ZipDumpFile.
        /// </summary>
        public void UnzipRestoreFile()
        {
            try
            {
                TgzArchive tar = new TgzArchive();

                string InpuTarFileName = Path.ChangeExtension(RestoreFolder, ".tgz");
                if(!File.Exists(InpuTarFileName))
                {
                    InpuTarFileName = Path.ChangeExtension(getMainRestoreFile(), ".tgz");
                }

                Logger.Logger.Debug(String.Format("Restore content from archive '{0}' to '{1}'.", InpuTarFileName, RestoreFolder));
                tar.ExtractTgzArchiveContents(InpuTarFileName, RestoreFolder);
            }
            catch (Exception ex)
            {
                Msc.HandleException(ex, false, true);
                throw new ApplicationException("Unable to unarchive dump!");
            }
        }
        
        public DumpDescription DumpDescription { get { return m_dumpDescription; } }

        /// <summary>
        /// Dumps go under m_RemoteNativeDumpDirectory while restores read from
        /// m_LocalTransformedDumpDirectory; without a description both resolve to the same folder.
        /// </summary>
        public string DumpFolder
        {
            get
            {
                if (DumpDescription == null)
                {
                    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DumperFolder);
                }
                else
                {
                    return Path.Combine(DumpDescription.m_RemoteNativeDumpDirectory, DumperFolder);
                }
            }
        }

        public string RestoreFolder
        {
            get
            {
                if (DumpDescription == null)
                {
                    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DumperFolder);
                }
                else
                {
                    return Path.Combine(DumpDescription.m_LocalTransformedDumpDirectory, DumperFolder);
                }
            }
        }

        private string getMainDumpFile()
        {
            return Path.Combine(DumpFolder, DumperFileName);
        }

        private string getMainRestoreFile()
        {
            return Path.Combine(RestoreFolder, DumperFileName);
        }

        private XmlTextReader createMainRestoreFile()
        {
            // A null resolver stops the reader from fetching external DTDs or entities.
            XmlTextReader reader = new XmlTextReader("file:///" + getMainRestoreFile());
            reader.XmlResolver = null;
            return reader;
        }

        private XmlTextWriter createMainDumpFile(bool Owerwrite)
        {
            string tmpFile = getMainDumpFile();

            // Deleting first leaves FileContent null below, so the dump starts with an empty root.
            if (Owerwrite)
            {
                if (File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
            }

            string FileContent = null;
            if(File.Exists(tmpFile))
            {
                Logger.Logger.Debug("Read existing MainDumpFile file.", tmpFile);
                // read existing file
                using (StreamReader st = new StreamReader(tmpFile))
                {
                    // An empty file is skipped, since reading it as XML would fail.
                    if(st.BaseStream.Length > 0)
                    {
                        XmlTextReader reader = new XmlTextReader(st);
                        reader.XmlResolver = null;
                        while (reader.Read())
                        {
                            // Only the first element with the root name is used; its inner XML is
                            // kept as a string and the rest of the file is ignored.
                            if(reader.NodeType == XmlNodeType.Element && reader.Name == DumperRootElement)
                            {
                                FileContent = reader.ReadInnerXml();
                                break;
                            }
                        }
                    }
                }
            }

            Logger.Logger.Debug("Create new MainDumpFile file.", tmpFile);
            string directory = Path.GetDirectoryName(tmpFile);
            if(!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // A null encoding gives UTF-8, and creating the writer truncates the existing file,
            // which is why its content had to be read first.
            XmlTextWriter FileWritter = new XmlTextWriter(tmpFile, null);
            FileWritter.WriteStartDocument();

            FileWritter.WriteStartElement(DumperRootElement);

            if (FileContent != null)
            {
                // The old content is written raw, without escaping or checks, and the root is left
                // open for the subclass to append after it.
                FileWritter.WriteRaw(FileContent);
            }

            return FileWritter;
        }

        /// <summary>
        /// Must pair with createMainDumpFile, whose root element is still open here.
        /// </summary>
        private void closeMainDumpFile(XmlTextWriter writer)
        {
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// Subclasses can override this to rename the folders made by createUniqueFolderInDump.
        /// </summary>
        protected virtual string UniqueFolderPrefix { get { return "Dump"; } }
    }
}
