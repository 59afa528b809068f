// Stand-in for the platform log (Kingdee.BOS.App.Log, Kingdee.BOS.Core.Log.LogObject,
// Kingdee.BOS.Log.LoggerWithContext): each entry is written as a line to standard error.
using System;

namespace Kingdee.BOS.App
{
    public class Log
    {
        public void WriteLog(Context ctx, Kingdee.BOS.Core.Log.LogObject logObject)
        {
            Console.Error.WriteLine("{0:u} [{1}] {2}: {3}", DateTime.Now, ctx == null ? "" : ctx.DBId, logObject.OperateName, logObject.Description);
        }
    }
}

namespace Kingdee.BOS.Core.Log
{
    public class LogObject
    {
        public string OperateName { get; set; }

        public string Description { get; set; }
    }
}

namespace Kingdee.BOS.Log
{
    public static class LoggerWithContext
    {
        public static void Info(Context ctx, string category, string message)
        {
            Console.Error.WriteLine("{0:u} [{1}] {2}: {3}", DateTime.Now, ctx == null ? "" : ctx.DBId, category, message);
        }
    }
}
