/*
 * Command line arguments: "--name=value" and "--name" are named, found by name (the value of a
 * bare name is empty); every argument can also be read by its position.
 */
using System;
using System.Collections;

namespace ForeignMigratorCore
{
    public class CmdArgsParser
    {
        private readonly string[] m_args;
        private readonly Hashtable m_named = new Hashtable();

        public CmdArgsParser(string[] args)
        {
            m_args = args;
            foreach (string arg in args)
            {
                int pos = arg.IndexOf('=');
                string name = pos < 0 ? arg : arg.Substring(0, pos);
                if (!m_named.ContainsKey(name))
                    m_named[name] = pos < 0 ? String.Empty : arg.Substring(pos + 1);
            }
        }

        public bool Contains(string name)
        {
            return m_named.ContainsKey(name);
        }

        /// <summary>
        /// Null when the argument is not given.
        /// </summary>
        public string this[string name]
        {
            get { return (string)m_named[name]; }
        }

        public string this[int index]
        {
            get { return index < m_args.Length ? m_args[index] : null; }
        }
    }
}
