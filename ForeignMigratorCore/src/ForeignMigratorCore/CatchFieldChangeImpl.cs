/*
 * Records changed field names in a hashtable used as a set, so later code can ask whether a given
 * field was marked.
 */
using System.Collections;

namespace ForeignMigratorCore
{
    public class CatchFieldChangeImpl
    {
        private Hashtable m_fields = new Hashtable();

        public void FieldChanged(string fieldName)
        {
            // The check keeps a repeated name from making Hashtable.Add throw.
            if(!m_fields.ContainsKey(fieldName))
            {
                m_fields.Add(fieldName, null);
            }
        }

        public bool IsFieldChanged(string fieldName)
        {
            return m_fields.ContainsKey(fieldName);
        }
    }
}
