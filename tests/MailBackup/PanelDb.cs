/*
 * Adds one mailbox row set to the local psa database for a test. It first writes the database
 * login into the panel's registry config key, then finds the domain by name or inserts it, inserts
 * an accounts row holding the password, and inserts a mail row linking the mailbox name, domain
 * and account.
 */
using System;
using Microsoft.Win32;
using MySqlConnector;

namespace Tests.MailBackup
{
    /// <summary>The test's own rows in the panel database (local MariaDB, db psa).</summary>
    static class PanelDb
    {
        public static void AddMailbox(string domain, string mailName, string password, bool postbox = true)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PLESK\PSA Config\Config"))
            {
                key.SetValue("MYSQL_LOGIN", "admin");
                key.SetValue("MYSQL_PASSWORD", "setup");
            }
            using (MySqlConnection db = new MySqlConnection("Server=localhost;Database=psa;User ID=admin;Password=setup"))
            {
                db.Open();
                // The insert runs only when the select finds no row, because ExecuteScalar then
                // returns null; a second mailbox on the same domain reuses the existing domain ID.
                object domId = scalar(db, "select id from domains where name=@p0", domain)
                    ?? scalar(db, "insert into domains (name, displayName) values (@p0, @p0); select last_insert_id()", domain);
                // The trailing select last_insert_id() makes the new row's ID the scalar result.
                object accountId = scalar(db, "insert into accounts (password) values (@p0); select last_insert_id()", password);
                scalar(db, "insert into mail (mail_name, dom_id, postbox, account_id) values (@p0, @p1, @p2, @p3)",
                    mailName, domId, postbox ? "true" : "false", accountId);
            }
        }

        private static object scalar(MySqlConnection db, string sql, params object[] values)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, db))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }
    }
}
