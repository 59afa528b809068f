// Stand-in for the platform resource texts (Kingdee.BOS.Resource): the text the file gives, with
// its arguments formatted in.
using System;

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType
    {
        BOS, FI, FIN, FORMULA, KDS, KDSREPORT, KDSVR, REPORT, SC
    }

    public static class ResManager
    {
        public static string LoadKDString(string text, string id, SubSystemType subSystem)
        {
            return text;
        }

        public static string LoadKDString(string text, string id, SubSystemType subSystem, params object[] args)
        {
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }
    }
}
