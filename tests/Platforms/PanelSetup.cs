using System;
using System.IO;
using Microsoft.Win32;
using MySqlConnector;

namespace Tests.Platforms
{
    /// <summary>
    /// The panel as the agent sees it: the registry values that DraveVio.PsaUtils and the psacommon
    /// stand-in read (install folder with admin\bin\psacommon.dll, version, edition), the database
    /// login of psaobsolete, and the test's own rows in the local MariaDB (db psa).
    /// </summary>
    sealed class PanelSetup : IDisposable
    {
        private const string ConfigKey = @"SOFTWARE\ZALNOTOR\PSA Config\Config";
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "panel-" + Guid.NewGuid().ToString("N"));
        private readonly MySqlConnection m_db;

        public PanelSetup(string version, string edition = "")
        {
            string adminBin = Path.Combine(Path.Combine(m_root, "admin"), "bin");
            Directory.CreateDirectory(adminBin);
            File.Copy(typeof(psacommon.PSAUtils).Assembly.Location, Path.Combine(adminBin, "psacommon.dll"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ConfigKey))
            {
                key.SetValue("PRODUCT_ROOT_D", m_root);
                key.SetValue("PRODUCT_VERSION", version);
                key.SetValue("PRODUCT_EDITION", edition);
            }
            // psaobsolete reads the login from the PLESK key, the dump agents' Psafactory from the panel's.
            foreach (string name in new[] { @"SOFTWARE\PLESK\PSA Config\Config", ConfigKey })
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(name))
                {
                    key.SetValue("MYSQL_LOGIN", "admin");
                    key.SetValue("MYSQL_PASSWORD", "setup");
                }
            m_db = new MySqlConnection("Server=localhost;Database=psa;User ID=admin;Password=setup");
            m_db.Open();
        }

        /// <summary>The panel's install folder (PRODUCT_ROOT_D).</summary>
        public string Root { get { return m_root; } }

        /// <summary>Removes the panel's registry key: no panel is installed.</summary>
        public static void RemovePanel()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ConfigKey, false);
        }

        public object Insert(string sql, params object[] values)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql + "; select last_insert_id()", m_db))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            m_db.Dispose();
            RemovePanel();
            Directory.Delete(m_root, true);
        }
    }
}
