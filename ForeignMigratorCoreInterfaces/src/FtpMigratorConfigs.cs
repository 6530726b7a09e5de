/*
 * Holds the FTP migrator's fixed platform identifier and default client account, and its
 * per-migration map from FTP domains to target domains. FtpMigratorParameters lives in
 * MigrationParameters.m_Parameters under one fixed key and is created there on first request, so
 * every caller with the same MigrationParameters shares one instance and its map. SetFtpMap
 * replaces the map, GetDomains lists its real domain keys, and GetTargetDomain resolves one domain
 * with "*" as fallback.
 */
using System;
using System.Collections;


namespace ForeignMigratorCore
{
    public class FtpMigratorConfigs
    {
        public const string FtpMigratorPlatformID = "{DD37DDBC-F30D-4114-88E8-CEB4E5C35CDA}";

        public const string DefaultClientAccount = "FTPAdmin";
    }

    [Serializable]
    public class FtpMigratorParameters
    {
        private const string FTP_MIGRATOR_PARS = "FtpMigratorParameters";

        public static FtpMigratorParameters GetFtpMigratorParameters(DumpDescription dumpDesc)
        {
            if (dumpDesc == null) throw new ArgumentNullException("dumpDesc");
            return GetFtpMigratorParameters(dumpDesc.m_MigrationParameters);
        }
        public static FtpMigratorParameters GetFtpMigratorParameters(MigrationParameters migrPars)
        {
            if (migrPars == null) throw new ArgumentNullException("migrPars");
            if (!migrPars.m_Parameters.ContainsKey(FTP_MIGRATOR_PARS))
                migrPars.m_Parameters[FTP_MIGRATOR_PARS] = new FtpMigratorParameters();

            // Another object type stored under this key makes this cast throw
            // InvalidCastException.
            return (FtpMigratorParameters)migrPars.m_Parameters[FTP_MIGRATOR_PARS];
        }

        public void SetFtpMap(Hashtable map)
        {
            if (map == null) throw new ArgumentNullException("map");
            // Clone makes a shallow copy, so later changes to the caller's table do not reach this
            // map.
            m_ftpMap = (Hashtable)map.Clone();
        }

        /// <summary>
        /// * represents wildcard
        /// </summary>
        public string[] GetDomains()
        {
            ArrayList domains = new ArrayList();
            foreach (string domain in m_ftpMap.Keys)
            {
                if (domain != "*" && domain.Length > 0)
                    domains.Add(domain);
            }
            return (string[])domains.ToArray(typeof(string));
        }

        /// <summary>
        /// returns one of:
        /// 	* domain name
        /// 	* NULL
        /// </summary>
        public string GetTargetDomain(string FtpDomain)
        {
            if (FtpDomain == null) throw new ArgumentNullException("FtpDomain");
            if (FtpDomain == String.Empty) throw new ArgumentException("FtpDomain");
            // Example: with "a.com" mapped to "b.com" and "*" to "c.com", "a.com" gives "b.com"
            // and "x.com" gives "c.com"; without a "*" entry "x.com" gives null.
            if (m_ftpMap.ContainsKey(FtpDomain))
            {
                return (string)m_ftpMap[FtpDomain];
            }
            else if (m_ftpMap.ContainsKey("*"))
            {
                return (string)m_ftpMap["*"];
            }
            else
            {
                return null;
            }
        }

        private Hashtable m_ftpMap = new Hashtable();
    }
}
