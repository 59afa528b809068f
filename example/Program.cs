/*
 * Runs one formula from the command line against a SQLite database. It registers the given file
 * under a fixed database id, or creates that file by running the schema script embedded in the
 * service assembly. It then builds a Context and a calculation context for today's year and month,
 * and prints the value the service computes.
 */
using System;
using System.IO;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.KDSCaculateService;

namespace KDSCaculateService.Example
{
    /// <summary>
    /// The host's part: a database file, a Context on it, the service, one formula.
    /// Usage: KDSCaculateService.Example.exe database.db "formula"
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 2 means the argument count was wrong; 0 is returned only after the value
            // is printed.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: KDSCaculateService.Example.exe <database file> <formula>");
                return 2;
            }
            string dbFile = Path.GetFullPath(args[0]);
            const string dbId = "example";
            // An existing file is used as it is; a new path gets the embedded schema script run on
            // it first, so the tables exist before the formula is calculated.
            if (File.Exists(dbFile))
            {
                DatabaseSettings.SetDatabaseFile(dbId, dbFile);
            }
            else
            {
                using (Stream stream = typeof(Kingdee.BOS.App.KDSCaculateService.KDSCaculateService).Assembly.GetManifestResourceStream("Kingdee.BOS.App.KDSCaculateService.Schema.sql"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    DatabaseSettings.CreateDatabase(dbId, dbFile, reader.ReadToEnd());
                }
            }

            Context ctx = new Context { DBId = dbId, UserId = 1 };
            CalculateAppContext appContext = new CalculateAppContext { Context = ctx, Year = DateTime.Today.Year, Period = DateTime.Today.Month };
            object value = new Kingdee.BOS.App.KDSCaculateService.KDSCaculateService().CalculateExpression(appContext, args[1]);
            Console.WriteLine(value);
            return 0;
        }
    }
}
