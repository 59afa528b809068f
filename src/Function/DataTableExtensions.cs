/*
 * Turns each DataRow of a table into an ExpandoObject, so each row can be read as a dynamic object
 * whose member names are the lowercase column names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    public static class DataTableExtensions
    {
        /// <summary>
        /// When FilterField is empty, every column is kept. When reverse is true (the default),
        /// listed columns are left out; when it is false, only listed columns are kept. Each row
        /// becomes one item of the result, in table order.
        /// </summary>
        public static List<dynamic> ToDynamicList(this DataTable table, bool reverse = true, params string[] FilterField)
        {
            var result = new List<dynamic>();
            foreach (DataRow row in table.Rows)
            {
                var item = new ExpandoObject();
                var rowItem = item as IDictionary<string, object>;
                foreach (DataColumn col in table.Columns)
                {
                    if (FilterField.Length != 0)
                    {
                        if (reverse)
                        {
                            // This exclusion check compares the column name in its original case.
                            // For example, a column "ItemNumber" is excluded only by "ItemNumber",
                            // not by "itemnumber".
                            if (!FilterField.Contains(col.ColumnName))
                                rowItem[col.ColumnName.ToLowerInvariant()] = row[col];
                        }
                        else
                        {
                            // This inclusion check compares the lowercased column name, so the
                            // listed names must be lowercase to match.
                            if (FilterField.Contains(col.ColumnName.ToLowerInvariant()))
                                rowItem[col.ColumnName.ToLowerInvariant()] = row[col];
                        }
                    }
                    else
                    {
                        // Columns whose names differ only by case map to the same key, so the
                        // later column's value overwrites the earlier one.
                        rowItem[col.ColumnName.ToLowerInvariant()] = row[col];
                    }
                }

                result.Add(item);
            }
            return result;
        }
    }
}
