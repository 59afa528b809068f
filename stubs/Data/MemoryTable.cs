// Stand-in for the platform in-memory table (Kingdee.BOS.MemoryDB.MemoryTable): the DataTable is
// loaded into a table of an in-memory SQLite database, named TableName, which its SQL queries.
using System;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Mono.Data.Sqlite;

namespace Kingdee.BOS.MemoryDB
{
    public class MemoryTable : IDisposable
    {
        private SqliteConnection _connection;

        /// <summary>
        /// Copies the rows into a new table of a private in-memory database; dates are stored as
        /// 'yyyy-MM-dd HH:mm:ss' text so that SQL compares them with such literals.
        /// </summary>
        public MemoryTable(DataTable table)
        {
            TableName = "TM_" + Guid.NewGuid().ToString("N");
            _connection = new SqliteConnection("Data Source=:memory:");
            _connection.Open();
            DataColumn[] columns = table.Columns.Cast<DataColumn>().ToArray();
            Run(string.Format("CREATE TABLE {0} ({1})", TableName, string.Join(", ", columns.Select(c => Quote(c.ColumnName) + " " + ColumnType(c.DataType)))));
            using (SqliteTransaction transaction = _connection.BeginTransaction())
            using (SqliteCommand insert = _connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = string.Format("INSERT INTO {0} VALUES ({1})", TableName, string.Join(", ", columns.Select((c, i) => "@p" + i)));
                foreach (DataRow row in table.Rows)
                {
                    insert.Parameters.Clear();
                    for (int i = 0; i < columns.Length; i++)
                    {
                        insert.Parameters.Add(new SqliteParameter("@p" + i, DBUtils.ToDbValue(row[i] is DBNull ? null : row[i])));
                    }
                    insert.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        public string TableName { get; private set; }

        /// <summary>
        /// The first column of the first row: null when there is no row, DBNull for NULL.
        /// </summary>
        public object ExecuteScalar(string sql)
        {
            using (SqliteCommand command = _connection.CreateCommand())
            {
                command.CommandText = SqlDialect.Translate(sql);
                return command.ExecuteScalar();
            }
        }

        public DataTable ExecuteQuery(string sql)
        {
            using (SqliteCommand command = _connection.CreateCommand())
            {
                command.CommandText = SqlDialect.Translate(sql);
                using (IDataReader reader = command.ExecuteReader())
                {
                    return DBUtils.ReadTable(reader);
                }
            }
        }

        /// <summary>
        /// Like DataTable.Compute, run as SQL: the expression (e.g. SUM(t1_FAMOUNT)) over the rows
        /// that the filter (a WHERE condition, or blank for all) keeps.
        /// </summary>
        public object Compute(string expression, string filter)
        {
            string where = string.IsNullOrWhiteSpace(filter) ? string.Empty : " WHERE " + filter;
            return ExecuteScalar(string.Format("SELECT {0} FROM {1}{2}", expression, TableName, where));
        }

        public void Dispose()
        {
            if (_connection != null)
            {
                Run("DROP TABLE IF EXISTS " + TableName);
                _connection.Dispose();
                _connection = null;
            }
        }

        private void Run(string sql)
        {
            using (SqliteCommand command = _connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static string ColumnType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return "INTEGER";
                case TypeCode.Single:
                case TypeCode.Double:
                    return "REAL";
                case TypeCode.Decimal:
                    return "NUMERIC";
                case TypeCode.String:
                case TypeCode.Char:
                case TypeCode.DateTime:
                    return "TEXT";
                default:
                    return string.Empty;
            }
        }
    }
}
