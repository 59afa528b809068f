// Stand-in for the platform temporary-table service (ITemporaryTableService): temporary tables are
// plain tables of the SQLite database, dropped by name.
using System.Collections.Generic;
using Kingdee.BOS.Contracts;
using Mono.Data.Sqlite;

namespace Kingdee.BOS.App.Data
{
    public class TemporaryTableService : ITemporaryTableService
    {
        /// <summary>
        /// Drops each named table that exists; blank names are skipped.
        /// </summary>
        public void DropTable(Context ctx, HashSet<string> tableNames)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + DatabaseSettings.GetDatabaseFile(ctx.DBId)))
            {
                connection.Open();
                foreach (string name in tableNames)
                {
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "DROP TABLE IF EXISTS \"" + name.Trim().Replace("\"", "\"\"") + "\"";
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
