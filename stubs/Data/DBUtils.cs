// Stand-in for the platform data layer (Kingdee.BOS.App.Data.DBUtils) over SQLite through
// Mono.Data.Sqlite: the database file is the one the DatabaseSettings name for Context.DBId.
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.App.Data
{
    public static class DBUtils
    {
        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] parameters)
        {
            throw new NotImplementedException();
        }

        public static IDataReader ExecuteReader(Context ctx, string sql)
        {
            throw new NotImplementedException();
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> parameters)
        {
            throw new NotImplementedException();
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] parameters)
        {
            throw new NotImplementedException();
        }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, IDbTransaction transaction = null, string tableName = null, CommandType commandType = CommandType.Text, params SqlParam[] parameters)
        {
            throw new NotImplementedException();
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql)
        {
            throw new NotImplementedException();
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql, List<SqlParam> parameters)
        {
            throw new NotImplementedException();
        }

        public static IEnumerable<IDataRecord> ExecuteEnumerable(Context ctx, string sql)
        {
            throw new NotImplementedException();
        }

        public static IEnumerable<IDataRecord> ExecuteEnumerable(Context ctx, string sql, CommandType commandType, params SqlParam[] parameters)
        {
            throw new NotImplementedException();
        }
    }
}
