// Stand-in for the host's data-centre settings: which SQLite file holds the database that a
// Context.DBId names. The host part (the example, the tests) sets it.
using System;
using System.Collections.Concurrent;
using Mono.Data.Sqlite;

namespace Kingdee.BOS.App.Data
{
    public static class DatabaseSettings
    {
        private static readonly ConcurrentDictionary<string, string> _files = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Names the SQLite file of a database id.
        /// </summary>
        public static void SetDatabaseFile(string dbId, string filePath)
        {
            _files[dbId] = filePath;
        }

        public static string GetDatabaseFile(string dbId)
        {
            string filePath;
            if (dbId == null || !_files.TryGetValue(dbId, out filePath))
            {
                throw new InvalidOperationException(string.Format("No database file is set for the database id '{0}'.", dbId));
            }
            return filePath;
        }

        /// <summary>
        /// Creates the file of a database id and runs the schema script on it.
        /// </summary>
        public static void CreateDatabase(string dbId, string filePath, string schemaSql)
        {
            SetDatabaseFile(dbId, filePath);
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + filePath))
            {
                connection.Open();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = schemaSql;
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
