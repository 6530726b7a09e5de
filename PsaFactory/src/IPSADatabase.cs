/*
 * Contract for a database connection supplied by a plug-in. query returns an IPSARecordset, the
 * two events carry SQL text as a string, and the provider flags tell callers which database engine
 * is behind the connection.
 */
using System;

namespace PsaFactory
{
    public delegate void OnQueryEvent(String sql);

    public interface IPSADatabase : IDisposable
    {
        /// <summary>
        /// Connection details come back only through out parameters, with the port as a string.
        /// </summary>
        void getConnectionParams(out String host, out String dbName, out String login, out String password,out String port);
        void getExternalConnectionParams(out string host, out string login, out string passwd, out string port);
        IPSARecordset query(String sql);
        String getParam(String paramName);

        String providerName
        {
            get;
        }

        String escapeValue(String value);

        event OnQueryEvent OnQuery;
        event OnQueryEvent OnSqlExec;

        bool isMySqlProvider
        {
            get;
        }

        bool isMsSqlProvider
        {
            get;
        }

        bool isJetProvider
        {
            get;
        }
    }
}
