/*
 * The rows of one query, read in full. next moves to the following row (the first call to the
 * first row) and returns false past the end; the indexer gives a column of the current row as a
 * string, null for NULL.
 */
using System;
using System.Collections.Generic;
using MySqlConnector;

namespace psaobsolete
{
    public class PSAMySQLRecordSet : IDisposable
    {
        private readonly List<string[]> m_rows = new List<string[]>();
        private int m_current = -1;

        internal PSAMySQLRecordSet(MySqlCommand command)
        {
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    string[] row = new string[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i));
                    }
                    m_rows.Add(row);
                }
            }
        }

        public bool next()
        {
            if (m_current < m_rows.Count)
                m_current++;
            return m_current < m_rows.Count;
        }

        public string this[int index]
        {
            get { return m_rows[m_current][index]; }
        }

        public void Dispose()
        {
        }
    }
}
