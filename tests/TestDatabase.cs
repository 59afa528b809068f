using System;
using System.IO;
using Kingdee.BOS.App.Data;
using Mono.Data.Sqlite;

namespace Kingdee.BOS.App.KDSCaculateService.Tests
{
    /// <summary>
    /// A new SQLite database made from the shipped schema, and a Context on it.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public TestDatabase()
        {
            string dbId = "test_" + Guid.NewGuid().ToString("N");
            FilePath = Path.Combine(Path.GetTempPath(), dbId + ".db");
            DatabaseSettings.CreateDatabase(dbId, FilePath, Schema);
            Context = new Context { DBId = dbId, UserId = 100001 };
            Context.CurrentOrganizationInfo.ID = 1;
        }

        public static string Schema
        {
            get
            {
                using (Stream stream = typeof(KDSCaculateService).Assembly.GetManifestResourceStream("Kingdee.BOS.App.KDSCaculateService.Schema.sql"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public string FilePath { get; private set; }

        public Context Context { get; private set; }

        /// <summary>
        /// Runs SQL on the test database, with @p0, @p1... taking the values.
        /// </summary>
        public void Execute(string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + FilePath))
            {
                connection.Open();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    for (int i = 0; i < values.Length; i++)
                    {
                        command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            try
            {
                File.Delete(FilePath);
            }
            catch (IOException)
            {
            }
        }
    }
}
