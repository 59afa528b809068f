// Stand-in for the platform data layer (Kingdee.BOS.App.Data.DBUtils) over SQLite through
// Mono.Data.Sqlite: the database file is the one the DatabaseSettings name for Context.DBId.
// The SQL Server forms the project's SQL uses and SQLite lacks are translated (SqlDialect).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Mono.Data.Sqlite;
using Newtonsoft.Json;

namespace Kingdee.BOS.App.Data
{
    public static class DBUtils
    {
        /// <summary>
        /// The first column of the first row converted to T, or the default when there is no row
        /// or the value is NULL.
        /// </summary>
        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] parameters)
        {
            object value;
            using (SqliteConnection connection = Open(ctx))
            using (SqliteCommand command = CreateCommand(connection, sql, parameters))
            {
                value = command.ExecuteScalar();
            }
            if (value == null || value is DBNull)
            {
                return defaultValue;
            }
            return (T)ConvertValue(value, typeof(T), defaultValue);
        }

        public static IDataReader ExecuteReader(Context ctx, string sql)
        {
            return ExecuteReader(ctx, sql, new SqlParam[0]);
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> parameters)
        {
            return ExecuteReader(ctx, sql, parameters == null ? new SqlParam[0] : parameters.ToArray());
        }

        /// <summary>
        /// A reader by name and ordinal; disposing or closing it closes its connection.
        /// </summary>
        public static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] parameters)
        {
            SqliteConnection connection = Open(ctx);
            try
            {
                return CreateCommand(connection, sql, parameters).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// One object per row with a property per column name or alias; NULL reads as DBNull.
        /// </summary>
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, IDbTransaction transaction = null, string tableName = null, CommandType commandType = CommandType.Text, params SqlParam[] parameters)
        {
            DynamicObjectCollection rows = new DynamicObjectCollection();
            using (IDataReader reader = ExecuteReader(ctx, sql, parameters))
            {
                while (reader.Read())
                {
                    DynamicObject row = new DynamicObject();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql)
        {
            return ExecuteDataSet(ctx, sql, null);
        }

        /// <summary>
        /// The rows in Tables[0]; a column's type is the type its values share, else object.
        /// </summary>
        public static DataSet ExecuteDataSet(Context ctx, string sql, List<SqlParam> parameters)
        {
            DataSet dataSet = new DataSet();
            using (IDataReader reader = ExecuteReader(ctx, sql, parameters))
            {
                dataSet.Tables.Add(ReadTable(reader));
            }
            return dataSet;
        }

        public static IEnumerable<IDataRecord> ExecuteEnumerable(Context ctx, string sql)
        {
            return ExecuteEnumerable(ctx, sql, CommandType.Text);
        }

        /// <summary>
        /// The rows as the reader stands on each of them, read lazily.
        /// </summary>
        public static IEnumerable<IDataRecord> ExecuteEnumerable(Context ctx, string sql, CommandType commandType, params SqlParam[] parameters)
        {
            using (IDataReader reader = ExecuteReader(ctx, sql, parameters))
            {
                while (reader.Read())
                {
                    yield return reader;
                }
            }
        }

        /// <summary>
        /// A DataTable of the reader's rows; the column types are those the values share.
        /// </summary>
        internal static DataTable ReadTable(IDataReader reader)
        {
            DataTable table = new DataTable();
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }
            for (int i = 0; i < reader.FieldCount; i++)
            {
                List<Type> types = rows.Select(r => r[i]).Where(v => !(v is DBNull)).Select(v => v.GetType()).Distinct().ToList();
                string name = reader.GetName(i);
                while (table.Columns.Contains(name))
                {
                    name += "1";
                }
                table.Columns.Add(name, types.Count == 1 ? types[0] : types.Count == 0 ? typeof(string) : typeof(object));
            }
            foreach (object[] values in rows)
            {
                table.Rows.Add(values);
            }
            return table;
        }

        private static SqliteConnection Open(Context ctx)
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + DatabaseSettings.GetDatabaseFile(ctx.DBId));
            connection.Open();
            return connection;
        }

        private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, IEnumerable<SqlParam> parameters)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = SqlDialect.Translate(sql);
            foreach (SqlParam parameter in parameters ?? new SqlParam[0])
            {
                string name = parameter.Name.StartsWith("@") ? parameter.Name : "@" + parameter.Name;
                command.Parameters.Add(new SqliteParameter(name, ToDbValue(parameter.Value)));
            }
            return command;
        }

        /// <summary>
        /// A value as SQLite stores it: arrays (the table-valued parameters) as JSON text that
        /// json_each reads, dates as 'yyyy-MM-dd HH:mm:ss' text, Guids as text, bools as 1/0.
        /// </summary>
        internal static object ToDbValue(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (value is Guid)
            {
                return value.ToString();
            }
            if (value is bool)
            {
                return (bool)value ? 1 : 0;
            }
            if (value is IEnumerable && !(value is string) && !(value is byte[]))
            {
                return JsonConvert.SerializeObject(value);
            }
            return value;
        }

        /// <summary>
        /// A non-null database value converted to the type the caller asks for.
        /// </summary>
        internal static object ConvertValue(object value, Type type, object defaultValue)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target == typeof(string))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            string text = value as string;
            if (text != null && string.IsNullOrWhiteSpace(text))
            {
                return defaultValue;
            }
            if (target == typeof(bool))
            {
                if (text == null)
                {
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
                }
                text = text.Trim();
                return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
            }
            if (target == typeof(Guid))
            {
                byte[] bytes = value as byte[];
                return bytes != null ? new Guid(bytes) : new Guid(value.ToString());
            }
            if (target == typeof(DateTime))
            {
                return DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
