// Stand-in for the platform in-memory table (Kingdee.BOS.MemoryDB.MemoryTable): the DataTable is
// loaded into a table of an in-memory SQLite database, named TableName, which its SQL queries.
using System;
using System.Data;

namespace Kingdee.BOS.MemoryDB
{
    public class MemoryTable : IDisposable
    {
        public MemoryTable(DataTable table)
        {
            throw new NotImplementedException();
        }

        public string TableName { get; private set; }

        public object ExecuteScalar(string sql)
        {
            throw new NotImplementedException();
        }

        public DataTable ExecuteQuery(string sql)
        {
            throw new NotImplementedException();
        }

        public object Compute(string expression, string filter)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }
    }
}
