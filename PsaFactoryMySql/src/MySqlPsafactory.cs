/*
 * The panel-version plug-in that Psafactory loads from PsaFactory*.dll beside the program: the
 * panel database over MySQL (NuGet MySqlConnector) and the panel's settings, read from the panel's
 * registry key (Mono keeps the registry in files; a setup script or test writes the values).
 * Settings: MYSQL_HOST (default localhost), MYSQL_PORT (3306), MYSQL_DB (psa), MYSQL_LOGIN,
 * MYSQL_PASSWORD, PRODUCT_VERSION, and any other name that getConfig is asked for.
 */
using System;
using Microsoft.Win32;
using MySqlConnector;
using PsaFactory;
using psaobsolete;

namespace PsaFactoryMySql
{
    public class MySqlPsafactory : Psafactory
    {
        /// <summary>
        /// Path under HKEY_LOCAL_MACHINE that every config getter and setter here uses; getConfig
        /// only opens it, while setConfig and set_ConfigDWORD create it when it is absent.
        /// </summary>
        internal const string ConfigKey = @"SOFTWARE\ZALNOTOR\PSA Config\Config";
        /// <summary>
        /// Database built once by the db getter and reused afterwards; nothing in this class resets
        /// it, so later settings changes do not reach an instance already built.
        /// </summary>
        private IPSADatabase m_db;

        public override IPSADatabase db
        {
            get
            {
                // Settings are read only on the first access. A missing host or database name
                // falls back to localhost or psa, a missing or non-numeric port such as "33x6"
                // gives 3306, and an absent login or password passes through as null.
                if (m_db == null)
                {
                    int port;
                    m_db = new MySqlPsaDatabase(getConfig("MYSQL_HOST") ?? "localhost",
                        int.TryParse(getConfig("MYSQL_PORT"), out port) ? port : 3306,
                        getConfig("MYSQL_DB") ?? "psa", getConfig("MYSQL_LOGIN"), getConfig("MYSQL_PASSWORD"));
                }
                return m_db;
            }
        }

        /// <summary>
        /// Builds a new database on every call without caching it; the database name is null, so
        /// the connection string sets no default database.
        /// </summary>
        public override IPSADatabase newMySqlDatabase(string mysqlHost, string mysqlLogin, string mysqlPassword, int mysqlPort)
        {
            return new MySqlPsaDatabase(mysqlHost, mysqlPort, null, mysqlLogin, mysqlPassword);
        }

        public override string execCreationUtil(string cuName, string args)
        {
            throw new NotSupportedException("The panel's creation utilities are not on this machine: " + cuName);
        }

        /// <summary>
        /// Returns null when the key or the value is missing. Any stored kind is turned to text
        /// with ToString, so a DWORD written by set_ConfigDWORD reads back as its decimal digits,
        /// such as "42".
        /// </summary>
        public override string getConfig(string paramName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ConfigKey))
            {
                object value = key == null ? null : key.GetValue(paramName);
                return value == null ? null : value.ToString();
            }
        }

        /// <summary>
        /// Stores the value as a string, creating the key if needed, and returns the same value it
        /// was given.
        /// </summary>
        public override string setConfig(string paramName, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ConfigKey))
            {
                key.SetValue(paramName, value);
            }
            return value;
        }

        /// <summary>
        /// Parses the text from getConfig, so both string and DWORD values work; a missing or
        /// unparsable value gives 0, which looks the same as a stored 0.
        /// </summary>
        public override int get_ConfigDWORD(string paramName)
        {
            int res;
            return int.TryParse(getConfig(paramName), out res) ? res : 0;
        }

        public override void set_ConfigDWORD(string paramName, int value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ConfigKey))
            {
                key.SetValue(paramName, value, RegistryValueKind.DWord);
            }
        }

        public override void encrypt(ref byte[] array)
        {
            throw new NotSupportedException("The panel's encryption is not on this machine");
        }

        public override void decrypt(ref byte[] array)
        {
            throw new NotSupportedException("The panel's encryption is not on this machine");
        }

        public override string BuildVersion
        {
            get { return getConfig("PRODUCT_VERSION"); }
        }

        public override bool isVps
        {
            get { return false; }
        }

        /// <summary>
        /// Casts db to MySqlPsaDatabase to reach queryValue; the component name is bound as the
        /// parameter, and no matching row gives null.
        /// </summary>
        public override string ComponentVersionInfo(string compName)
        {
            return ((MySqlPsaDatabase)db).queryValue("SELECT version FROM Components WHERE name = @value", compName);
        }

        public override string dumpUserCronSettings(string userName)
        {
            return null;
        }

        public override bool IsSpamAssassinInstalled
        {
            get { return false; }
        }
    }

    public class MySqlPsaDatabase : IPSADatabase
    {
        private readonly string m_host, m_dbName, m_login, m_password;
        private readonly int m_port;
        /// <summary>
        /// Opened on first use by the connection property and kept until Dispose clears it.
        /// </summary>
        private MySqlConnection m_conn;

        public MySqlPsaDatabase(string host, int port, string dbName, string login, string password)
        {
            m_host = host;
            m_port = port;
            m_dbName = dbName;
            m_login = login;
            m_password = password;
        }

        public event OnQueryEvent OnQuery;
        public event OnQueryEvent OnSqlExec;

        private MySqlConnection connection
        {
            get
            {
                // Opening happens on first use, so connection failures surface at the first query
                // rather than in the constructor.
                if (m_conn == null)
                {
                    MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder();
                    csb.Server = m_host;
                    csb.Port = (uint)m_port;
                    // A null database name leaves Database unset, so the connection has no default
                    // database.
                    if (m_dbName != null)
                        csb.Database = m_dbName;
                    csb.UserID = m_login;
                    csb.Password = m_password;
                    csb.SslMode = MySqlSslMode.None;
                    m_conn = new MySqlConnection(csb.ConnectionString);
                    m_conn.Open();
                }
                return m_conn;
            }
        }

        public void getConnectionParams(out string host, out string dbName, out string login, out string password, out string port)
        {
            host = m_host;
            dbName = m_dbName;
            login = m_login;
            password = m_password;
            port = m_port.ToString();
        }

        public void getExternalConnectionParams(out string host, out string login, out string passwd, out string port)
        {
            host = m_host;
            login = m_login;
            passwd = m_password;
            port = m_port.ToString();
        }

        public IPSARecordset query(string sql)
        {
            // OnQuery subscribers see the SQL text before it runs. The text is sent exactly as
            // given, so any values in it need escaping, for instance with escapeValue.
            if (OnQuery != null)
                OnQuery(sql);
            using (MySqlCommand cmd = new MySqlCommand(sql, connection))
            {
                return new PSAMySQLRecordSet(cmd);
            }
        }

        /// <summary>The first column of the first row of a query that takes one value as @value; null when there is no row.</summary>
        internal string queryValue(string sql, string value)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, connection))
            {
                // Only this one parameter is bound, so the caller's SQL must name it exactly
                // @value.
                cmd.Parameters.AddWithValue("@value", value);
                object res = cmd.ExecuteScalar();
                // ExecuteScalar gives null when there is no row and DBNull for a SQL NULL, and
                // both become null. Other values use the invariant culture, so 1.5 keeps its dot.
                return res == null || res is DBNull ? null : Convert.ToString(res, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public string getParam(string paramName)
        {
            // Reads the val column of the misc row whose param column equals the name.
            return queryValue("SELECT val FROM misc WHERE param = @value", paramName);
        }

        public string providerName
        {
            get { return "MySQL"; }
        }

        public string escapeValue(string value)
        {
            return MySqlHelper.EscapeString(value);
        }

        public bool isMySqlProvider
        {
            get { return true; }
        }

        public bool isMsSqlProvider
        {
            get { return false; }
        }

        public bool isJetProvider
        {
            get { return false; }
        }

        public void Dispose()
        {
            // After the first call m_conn is null, so a second call does nothing, and a later
            // query opens a new connection.
            if (m_conn != null)
                m_conn.Dispose();
            m_conn = null;
        }
    }
}
