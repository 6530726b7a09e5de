/*
 * The panel's database connection settings, read once from the panel's registry key: MYSQL_HOST,
 * MYSQL_PORT, MYSQL_DB, MYSQL_LOGIN and MYSQL_PASSWORD (a setup script or test writes them).
 * getInstance fails when the key is missing, that is when the panel is not installed.
 */
using System;
using Microsoft.Win32;
using MySqlConnector;

namespace psaobsolete
{
    public class psa
    {
        public const string PanelConfigKey = @"SOFTWARE\PLESK\PSA Config\Config";

        private static psa m_instance;

        private readonly string m_connectionString;

        private psa(RegistryKey key)
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
            builder.Server = (string)key.GetValue("MYSQL_HOST", "localhost");
            builder.Port = uint.Parse((string)key.GetValue("MYSQL_PORT", "3306"));
            builder.Database = (string)key.GetValue("MYSQL_DB", "psa");
            builder.UserID = (string)key.GetValue("MYSQL_LOGIN");
            builder.Password = (string)key.GetValue("MYSQL_PASSWORD");
            m_connectionString = builder.ConnectionString;
        }

        public static psa getInstance()
        {
            if (m_instance == null)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PanelConfigKey))
                {
                    if (key == null)
                        throw new ApplicationException("Panel database settings are not found");
                    m_instance = new psa(key);
                }
            }
            return m_instance;
        }

        internal string ConnectionString
        {
            get { return m_connectionString; }
        }
    }
}
