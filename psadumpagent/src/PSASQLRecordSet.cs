/*
 * The dump agents' database object and its record set. PSADatabase wraps the panel database that the
 * PsaFactory plug-in hands out (Psafactory.psa.db) and fills each '?' of a query with the next
 * argument, escaped by the database; a bare ? is quoted, a '?' already stands in quotes.
 * PSASQLRecordSet reads the rows of one query by column index or name.
 */
using System;
using System.Text;
using PsaFactory;

namespace psadumpagent
{
    public class PSADatabase
    {
        private readonly IPSADatabase m_db;

        public PSADatabase(IPSADatabase db)
        {
            m_db = db;
        }

        public PSASQLRecordSet query(string sql, params object[] args)
        {
            return new PSASQLRecordSet(m_db.query(bind(sql, args)));
        }

        public string escape(object value)
        {
            return value == null ? null : m_db.escapeValue(value.ToString());
        }

        private string bind(string sql, object[] args)
        {
            if (args == null || args.Length == 0)
                return sql;
            StringBuilder res = new StringBuilder(sql.Length);
            int next = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c != '?' || next >= args.Length)
                {
                    res.Append(c);
                    continue;
                }
                bool quoted = i > 0 && sql[i - 1] == '\'' && i + 1 < sql.Length && sql[i + 1] == '\'';
                string value = escape(args[next++]);
                if (value == null)
                    res.Append(quoted ? "" : "NULL");
                else
                    res.Append(quoted ? value : "'" + value + "'");
            }
            return res.ToString();
        }
    }

    public class PSASQLRecordSet : IDisposable
    {
        private readonly IPSARecordset m_rs;

        public PSASQLRecordSet(IPSARecordset rs)
        {
            m_rs = rs;
        }

        public bool next()
        {
            return m_rs.next();
        }

        public int Count
        {
            get { return m_rs.Count; }
        }

        public string this[int index]
        {
            get { return m_rs.getItem(index); }
        }

        public string this[string name]
        {
            get { return m_rs.getItemByName(name); }
        }

        public string getItemByName(string name)
        {
            return m_rs.getItemByName(name);
        }

        public int getInt32(string name)
        {
            return int.Parse(m_rs.getItemByName(name));
        }

        public bool isNull(int index)
        {
            return m_rs.isNull(index);
        }

        public void Dispose()
        {
            m_rs.Dispose();
        }
    }
}
