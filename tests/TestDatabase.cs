using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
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

        /// <summary>
        /// Runs a test body on a new database, on a thread of its own: the library keeps values in
        /// the thread's call context and named slots, which must not leak from one test to another.
        /// </summary>
        public static void Run(Action<TestDatabase> body)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    using (TestDatabase db = new TestDatabase())
                    {
                        body(db);
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.Start();
            thread.Join();
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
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
