// Stand-in for the platform's SQL translation: the few SQL Server forms that the project's SQL
// uses and SQLite lacks, rewritten for SQLite.
using System.Text.RegularExpressions;

namespace Kingdee.BOS.App.Data
{
    internal static class SqlDialect
    {
        private static readonly Regex Top = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        private static readonly Regex DateDiffDay = new Regex(@"\bDATEDIFF\s*\(\s*DAY\s*,\s*([^,()]+?)\s*,\s*([^,()]+?)\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex IsNull = new Regex(@"\bISNULL\s*\(", RegexOptions.IgnoreCase);

        /// <summary>
        /// SELECT TOP n ... becomes SELECT ... LIMIT n; DATEDIFF(DAY, a, b) the difference of
        /// the two dates in whole days; ISNULL( becomes IFNULL(.
        /// </summary>
        public static string Translate(string sql)
        {
            Match top = Top.Match(sql);
            if (top.Success)
            {
                sql = top.Groups[1].Value + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[2].Value;
            }
            sql = DateDiffDay.Replace(sql, "CAST(julianday(date($2)) - julianday(date($1)) AS INTEGER)");
            return IsNull.Replace(sql, "IFNULL(");
        }
    }
}
