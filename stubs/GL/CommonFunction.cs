// Stand-in for the general ledger module's report functions (Kingdee.K3.FIN.GL.App.KDSFunc),
// which KDSCalSvcCommonFunction.GetVoucherVirPostBalanceTmp loads by class name: the balance of an
// account book for one period as if its unposted vouchers were posted, in a temporary table. The
// stand-in has no voucher posting of its own, so the table holds the book's t_gl_balance rows of
// that year and period (the stand-in balance has no currency column: the project asks with
// currency 0, all currencies).
using System;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.FIN.GL.App.KDSFunc
{
    public static class CommonFunction
    {
        /// <summary>
        /// Makes a new table (dropped by the caller through the temporary-table service) with the
        /// t_gl_balance rows of the account book, year and period, and returns its name.
        /// </summary>
        public static string GetVoucherVirPostBalanceTmp(Context ctx, int year, int period, long acctBookId, long currencyId)
        {
            string tableName = "TMP" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            string sql = "CREATE TABLE " + tableName + " AS SELECT * FROM t_gl_balance"
                + " WHERE FACCOUNTBOOKID = @AcctBookId AND FYEAR = @Year AND FPERIOD = @Period";
            SqlParam[] parameters =
            {
                new SqlParam("@AcctBookId", KDDbType.Int64, acctBookId),
                new SqlParam("@Year", KDDbType.Int32, year),
                new SqlParam("@Period", KDDbType.Int32, period)
            };
            DBUtils.ExecuteScalar<string>(ctx, sql, null, parameters);
            return tableName;
        }
    }
}
