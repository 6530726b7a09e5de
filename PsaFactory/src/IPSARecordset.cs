/*
 * Result set returned by IPSADatabase.query. It gives row and column counts, a next method, and
 * column values as strings by index or name, with null and empty checks.
 */
using System;

namespace PsaFactory
{
    public interface IPSARecordset:IDisposable
    {
        void close();

        bool next();

        int Count
        {
            get;
        }

        int columnCount
        {
            get;
        }

        String getColumnName(int index);

        String getItemByName(String Name);

        bool isNull(int index);

        bool isEmpty(int index);

        String getItem(int Index);

        String this[int Index]
        {
            get;
        }
    }
}
