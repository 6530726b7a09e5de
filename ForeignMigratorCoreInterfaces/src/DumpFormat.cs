/*
 * Identifies a dump format by a string ID and a Version, with value equality that ignores the ID's
 * letter case. Equals, GetHashCode and both operators lowercase the ID, so ID "XML" version 1.0
 * equals "xml" 1.0 and hashes alike, while versions are compared with Version's own equality. Both
 * constructors turn a null ID or version into an empty string or version 0.0; the setters store
 * whatever they get.
 */
using System;

namespace ForeignMigratorCore
{
    public class DumpFormat
    {
        private string m_FormatID;
        private Version m_FormatVersion;

        public DumpFormat()
        {
            m_FormatID = "";
            m_FormatVersion = new Version();
        }

        public DumpFormat(string formatID, Version formatVersion)
        {
            if (formatID == null)
                formatID = string.Empty;
            if (formatVersion == null)
                formatVersion = new Version();

            m_FormatID = formatID;
            m_FormatVersion = formatVersion;
        }

        public string ID
        {
            get { return m_FormatID; }
            set { m_FormatID = value; }
        }

        public Version Version
        {
            get { return m_FormatVersion; }
            set { m_FormatVersion = value; }
        }

        public override bool Equals(object o)
        {
            // The is check alone already rejects null, and any subclass of DumpFormat also passes
            // it.
            if ((o == null) || !(o is DumpFormat))
                return false;

            DumpFormat format = o as DumpFormat;

            return (m_FormatID.ToLower() == format.m_FormatID.ToLower() && m_FormatVersion == format.m_FormatVersion);
        }



        public override int GetHashCode()
        {
            return m_FormatID.ToLower().GetHashCode() ^ m_FormatVersion.GetHashCode();
        }

        #region operators
        public static bool operator == (DumpFormat format1, DumpFormat format2)
        {
            // Casting to object compares references, so these null checks do not call this
            // operator again.
            if ((object)format1 == null && (object)format2 == null)
                return true;
            if ((object)format1 == null || (object)format2 == null)
                return false;

            return (format1.m_FormatID.ToLower() == format2.m_FormatID.ToLower() && format1.m_FormatVersion == format2.m_FormatVersion);
        }

        public static bool operator != (DumpFormat format1, DumpFormat format2)
        {
            return !(format1 == format2);
        }

        public static implicit operator string (DumpFormat format)
        {
            // Gives the same text as ToString, for example "abc (1.2)".
            return format.m_FormatID + " (" + format.Version.ToString() + ")";
        }
        #endregion

        public override string ToString()
        {
            return this.m_FormatID.ToString() +
                    " (" + this.Version.ToString() + ")";
        }
    }
}
