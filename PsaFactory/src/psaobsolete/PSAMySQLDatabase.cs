/*
 * A connection to the panel's MySQL database with the settings of psa.getInstance. query reads
 * the whole result into a PSAMySQLRecordSet, so several result sets can be open at once; getParam
 * reads one value of the panel's parameter table (misc), null when it is not there.
 */
using System;
using MySqlConnector;

namespace psaobsolete
{
    public class PSAMySQLDatabase : IDisposable
    {
        private readonly MySqlConnection m_connection;

        public PSAMySQLDatabase()
        {
            m_connection = new MySqlConnection(psa.getInstance().ConnectionString);
            m_connection.Open();
        }

        public PSAMySQLRecordSet query(string sql)
        {
            using (MySqlCommand command = new MySqlCommand(sql, m_connection))
            {
                return new PSAMySQLRecordSet(command);
            }
        }

        public string getParam(string paramName)
        {
            using (MySqlCommand command = new MySqlCommand("select val from misc where param=@param", m_connection))
            {
                command.Parameters.AddWithValue("@param", paramName);
                object val = command.ExecuteScalar();
                return val == null || val is DBNull ? null : val.ToString();
            }
        }

        public void Dispose()
        {
            m_connection.Dispose();
        }
    }
}
