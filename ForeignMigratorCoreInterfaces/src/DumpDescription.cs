/*
 * Serializable record of one migration dump: the source platform and migration parameters, fixed
 * at construction, plus format, connection and quick-info metadata, remote and local file
 * locations, and custom parameters. Only the two-argument constructor sets the readonly fields and
 * creates the custom-parameter dictionary. The dumpFormat property joins m_FormatID and
 * m_FormatVersion into a DumpFormat and splits one back into them.
 */
using System;
using System.Collections.Generic;

namespace ForeignMigratorCore
{
    /// <summary>
    /// This class keeps relevant information about dump file(s)
    /// Instance of this class requested by subscribers from Core's Agent after is complete
    /// </summary>
    [Serializable]
    public sealed class DumpDescription
    {
        #region fields
        #region accessions
        public readonly string m_SourcePlatformID;
        public readonly MigrationParameters m_MigrationParameters; //инициализируется при создании dump description
        #endregion
        #region dump metadata
        public string m_FormatID;
        public Version m_FormatVersion;
        public ConnectionParameters m_ConnectionParameters;
        public string m_NativeQuickInfo;
        public string m_AccountsInfo;
        public string m_IPAddressesInfo;
        #endregion 
        #region filesystem location information
        List<string> m_remoteFileList;
        public string m_RemoteNativeDumpDirectory;
        public string m_LocalNativeDumpDirectory;
        public string m_LocalTransformedDumpDirectory;
        public string m_LocalNativeDumpFileName;
        public string m_LocalTransformedDumpFileName;
        #endregion 
        #region custom dump parameters
        public Dictionary<string, string> m_DumpCustomParameters;
        public string m_DumpTransformMapFilename;
        public string m_BackupHistoryFileName;
        public string m_RestoreHistoryFileName;
        public string m_ClientAccountToRestore;
        #endregion
        #endregion
        #region constructor
        /// <summary>
        /// Leaves every field null, including the readonly source fields and
        /// m_DumpCustomParameters, so code that adds custom parameters must first assign a
        /// dictionary or use the other constructor.
        /// </summary>
        public DumpDescription()
        {
        }
        public DumpDescription(string platformID, MigrationParameters migrParams)
        {
            m_SourcePlatformID = platformID;
            m_MigrationParameters = migrParams;
            m_DumpCustomParameters = new Dictionary<string, string>();
        }
        #endregion
        public List<string> RemoteFileList
        {
            get { return m_remoteFileList; }
            set { m_remoteFileList = value; }
        }
        public DumpFormat dumpFormat
        {
            // Returns a new object on each read, so changing its ID or Version does not change
            // this description; null fields come back as an empty ID or version 0.0.
            get { return new DumpFormat(this.m_FormatID,this.m_FormatVersion);}
            set { 
                // A null value throws NullReferenceException here.
                m_FormatID = value.ID;
                m_FormatVersion = value.Version;
            }
        }
    }
}
