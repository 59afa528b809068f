// Stand-in for the platform temporary-table service (ITemporaryTableService): temporary tables are
// plain tables of the SQLite database, dropped by name.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Contracts;

namespace Kingdee.BOS.App.Data
{
    public class TemporaryTableService : ITemporaryTableService
    {
        public void DropTable(Context ctx, HashSet<string> tableNames)
        {
            throw new NotImplementedException();
        }
    }
}
