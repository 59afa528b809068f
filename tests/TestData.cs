using System;
using Kingdee.BOS.KDSReportEntity.Entity;

namespace Kingdee.BOS.App.KDSCaculateService.Tests
{
    /// <summary>
    /// Reports and rows the tests build, as a host would.
    /// </summary>
    public static class TestData
    {
        /// <summary>
        /// A report of the given sheets, indexed in order.
        /// </summary>
        public static EKDReport Report(string name, params EKDSheet[] sheets)
        {
            EKDReport report = new EKDReport { FName = name, FRptType = KDSReportCommon.Enums.KDSEnums.enuReportType.NORMAL, FYear = 2024, FPeriod = 3, FDay = new DateTime(2024, 3, 31) };
            for (int i = 0; i < sheets.Length; i++)
            {
                sheets[i].FIndex = i;
                report.Sheets.Add(sheets[i]);
            }
            return report;
        }

        /// <summary>
        /// A sheet whose cells are given as "A1", value pairs; a value starting with "=" is a formula.
        /// </summary>
        public static EKDSheet Sheet(string name, params object[] cells)
        {
            EKDSheet sheet = new EKDSheet { FName = name };
            var model = sheet.GetDefaultDataModel().DataModel;
            for (int i = 0; i < cells.Length; i += 2)
            {
                int row, col;
                Kingdee.BOS.KDSReportEntity.Expressions.CellReference.TryParse((string)cells[i], out row, out col);
                string text = cells[i + 1] as string;
                if (text != null && text.StartsWith("="))
                {
                    model.SetFormula(row, col, text.Substring(1));
                }
                else
                {
                    model.SetValue(row, col, cells[i + 1]);
                }
            }
            return sheet;
        }

        public static object Cell(EKDSheet sheet, string name)
        {
            int row, col;
            Kingdee.BOS.KDSReportEntity.Expressions.CellReference.TryParse(name, out row, out col);
            return sheet.GetDefaultDataModel().DataModel.GetValue(row, col);
        }

        /// <summary>
        /// An accounting system (id 1, the default), an organisation (id 1), a currency (id 1, two
        /// decimals) and an account book (id 1, number "B01") of them.
        /// </summary>
        public static void Basics(TestDatabase db)
        {
            db.Execute("INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID, FNUMBER, FNAME, FISDEFAULT) VALUES (1, 'AS01', 'Main system', '1')");
            db.Execute("INSERT INTO T_ORG_ORGANIZATIONS (FORGID, FNUMBER, FNAME) VALUES (1, 'ORG01', 'Head office')");
            db.Execute("INSERT INTO T_BD_CURRENCY (FCURRENCYID, FNUMBER, FNAME, FAMOUNTDIGITS) VALUES (1, 'CNY', 'Yuan', 2)");
        }

        /// <summary>
        /// A custom SQL function over a table t1 that sums, counts, takes the max, min or first row
        /// of t1.FAMOUNT (fetchType 1 to 5), with one text parameter compared to t1.FNUMBER by the
        /// given operator, and the @ReturnValPos parameter.
        /// </summary>
        public static void SqlFunction(TestDatabase db, long id, string name, string sqlFrom, int fetchType, string compareOperator)
        {
            db.Execute("INSERT INTO T_CR_FUNCTIONPARAMETER (FID, FNUMBER, FNAME, FPARAMETERTYPE, FOBJECTKEY) VALUES (@p0, @p1, @p1, 1, '')", id * 10 + 1, "P" + id);
            db.Execute("INSERT INTO T_CR_FUNCTIONPARAMETER (FID, FNUMBER, FNAME, FPARAMETERTYPE, FOBJECTKEY) VALUES (@p0, '@ReturnValPos', 'Position', 11, '')", id * 10 + 2);
            db.Execute("INSERT INTO T_CR_CUSTOMFUNCTION (FID, FNUMBER, FUSETYPE, FISSYSPRESET, FGROUPID, FSOURCETYPE, FDATASOURCE, FSQLFROM, FSQLWHERE, FPRECONDITIONVAL, FFORBIDSTATUS) VALUES (@p0, @p1, 0, 0, 1, 3, '', @p2, '', '', 'A')", id, name, sqlFrom);
            db.Execute("INSERT INTO T_CR_CUSTOMFUNCTIONPARAM (FENTRYID, FID, FSEQ, FPARAMKEY, FPARAMETERID, FCOMPAREOPERATOR, FPARAMFIELDNAME, FISPARAMMUST) VALUES (@p0, @p1, 1, 'Number', @p2, @p3, 't1.FNUMBER', 0)", id * 10 + 1, id, id * 10 + 1, compareOperator);
            db.Execute("INSERT INTO T_CR_CUSTOMFUNCTIONPARAM (FENTRYID, FID, FSEQ, FPARAMKEY, FPARAMETERID, FDEFVALUE, FISPARAMMUST) VALUES (@p0, @p1, 2, '@ReturnValPos', @p2, '0', 0)", id * 10 + 2, id, id * 10 + 2);
            db.Execute("INSERT INTO T_CR_CUSTOMFUNCTIONSETTING (FENTRYID, FID, FFETCHTYPE, FSETTINGFIELDKEY, FSETTINGFIELDNAME) VALUES (@p0, @p1, @p2, 't1_FAMOUNT', 't1.FAMOUNT')", id, id, fetchType);
        }
    }
}
