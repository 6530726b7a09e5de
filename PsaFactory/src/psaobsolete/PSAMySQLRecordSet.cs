/*
 * The rows of one query, read in full, so that Count is known and the connection is free for the
 * next query while the caller walks them. next moves to the following row (the first call to the
 * first row) and returns false past the end; the indexer gives a column of the current row as a
 * string, null for NULL. It is also the IPSARecordset of the MySQL Psafactory plug-in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MySqlConnector;
using PsaFactory;

namespace psaobsolete
{
    public class PSAMySQLRecordSet : IPSARecordset
    {
        private readonly string[] m_columns;
        private readonly List<string[]> m_rows = new List<string[]>();
        private int m_current = -1;

        public PSAMySQLRecordSet(MySqlCommand command)
        {
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                m_columns = new string[reader.FieldCount];
                for (int i = 0; i < m_columns.Length; i++)
                    m_columns[i] = reader.GetName(i);
                while (reader.Read())
                {
                    string[] row = new string[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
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

        public int Count
        {
            get { return m_rows.Count; }
        }

        public int columnCount
        {
            get { return m_columns.Length; }
        }

        public string getColumnName(int index)
        {
            return m_columns[index];
        }

        public string getItemByName(string Name)
        {
            for (int i = 0; i < m_columns.Length; i++)
            {
                if (string.Equals(m_columns[i], Name, StringComparison.OrdinalIgnoreCase))
                    return this[i];
            }
            throw new IndexOutOfRangeException("No column " + Name);
        }

        public bool isNull(int index)
        {
            return this[index] == null;
        }

        public bool isEmpty(int index)
        {
            return string.IsNullOrEmpty(this[index]);
        }

        public string getItem(int Index)
        {
            return this[Index];
        }

        public void close()
        {
            m_rows.Clear();
        }

        public void Dispose()
        {
        }
    }
}
