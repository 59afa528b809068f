/*
 * Resolves the year and period ranges that report formulas ask for, and reads the account-book,
 * calendar, currency and base-data values that this needs. Most lookups share one pattern: build a
 * key with GetCacheKey, return any non-null value already stored in CallContext, otherwise query
 * through DBUtils or a service and store the result, so repeated calls in the same call context
 * reuse it. The year/period resolvers take formula arguments as strings and treat zero or negative
 * values as offsets from a base year or period. That base comes from column parameters, the
 * report, or the current year and period, and a period that falls below 1 wraps into the previous
 * year. Several resolvers write normalized values back into the caller's argument array. Period
 * counts come from adjust-period rows when those are asked for, and otherwise from the book's
 * accounting calendar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Kingdee.BOS.Core.Business;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.Operation;
using Kingdee.BOS;
using Kingdee.BOS.Util;
using Kingdee.BOS.KDSReportCommon.Entity;
using Kingdee.BOS.KDSReportCommon.Interface;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportCommon.Util;
using ObjectUtils = Kingdee.BOS.Util.ObjectUtils;
using Kingdee.BOS.KDSReportEntity.SpreadSheetFormulaEntity;
using Kingdee.BOS.KDSReportCommon.CRF_Spread;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using System.Security.Cryptography;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.Core;
using System.Runtime.Remoting.Messaging;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Log;
using System.Reflection.Emit;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.KDSReport;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata.BriefInfo;
using Kingdee.BOS.Core.KDSReport.FormulaHelper;

namespace Kingdee.BOS.App.KDSCaculateService
{
    public partial class KDSCalSvcCommonFunction
    {
        /// <summary>
        /// Caches the report detail per report id in CallContext. A null result is stored but reads
        /// back as a miss, so the service is called again on the next request.
        /// </summary>
        private static EKDReport GetReportDetail(Context ctx, KDSContext kdsContext, Guid rptId)
        {
            string cacheKey = GetCacheKey(ctx, rptId, "GetReportDetail");
            object objInCacheValue = CallContext.GetData(cacheKey);
            if (objInCacheValue != null) return objInCacheValue as EKDReport;

            IKDSReportInfoService kdsRptInfoService = ServiceFactory.GetKDSReportInfoService(ctx);
            EKDReport detail = kdsRptInfoService.GetReportDetail(ctx, kdsContext, rptId, true);

            CallContext.SetData(cacheKey, detail);
            return detail;
        }

        public static DefaultSheetDataModel GetDefaultSheetDataModel(Context ctx, EKDSheet ekdSheet, DateTime rptModifyDate)
        {
            string sheetId = ekdSheet.FSheetID.ToString();

            // The key includes rptModifyDate, so a report saved with a new modify date gets a new
            // entry instead of the model built before the change.
            string cacheKey = GetCacheKey(ctx, $"{sheetId}_{rptModifyDate}", "GetDefaultSheetDataModel");
            object objInCacheValue = CallContext.GetData(cacheKey);
            if (objInCacheValue != null) return objInCacheValue as DefaultSheetDataModel;

            DefaultSheetDataModel sheetModel = ekdSheet.GetDefaultDataModel().DataModel;

            CallContext.SetData(cacheKey, sheetModel);
            return sheetModel;
        }

        /// <summary>
        /// 根据表、主键名、ID 获取编码
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tabName"></param>
        /// <param name="strPK"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string GetBaseDataNumber(Context ctx, string tabName, string strPK, long id)
        {
            // Table, key column and id all go into the key, so the same id in two tables is cached
            // separately.
            string hashKey = $"{tabName}_{strPK}_{id}";
            string cacheKey = GetCacheKey(ctx, hashKey, "GetBaseDataNumber");
            object objInCacheValue = CallContext.GetData(cacheKey);
            if (objInCacheValue != null) return objInCacheValue.ToString();

            // Table and column names are written straight into the SQL text, and the parameter is
            // named after the key column, e.g. FCURRENCYID gives @FCURRENCYID; only the id is
            // bound as a value.
            string sql = string.Format("SELECT FNUMBER FROM {0} WHERE {1}=@{1}", tabName, strPK);
            SqlParam param = new SqlParam($"@{strPK}", KDDbType.Int64, id);
            // string.Empty is passed as the default result for ExecuteScalar.
            string strNumber = DBUtils.ExecuteScalar(ctx, sql, string.Empty, param);

            CallContext.SetData(cacheKey, strNumber);
            return strNumber;
        }

        /// <summary>
        /// 根据表、 ID、 编码 获取PK ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tabName"></param>
        /// <param name="strPK"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static long GetBaseDataId(Context ctx, string tabName, string strPKIdName, string strNumber)
        {
            string hashKey = $"{tabName}_{strPKIdName}_{strNumber}";
            string cacheKey = GetCacheKey(ctx, hashKey, "GetBaseDataId");
            object objInCacheValue = CallContext.GetData(cacheKey);
            // The cached value is a boxed long, so Convert.ToInt64 unboxes it.
            if (objInCacheValue != null) return Convert.ToInt64(objInCacheValue);

            string sql = string.Format("SELECT {0} FROM {1} WHERE FNumber = @FNumber", strPKIdName, tabName);
            // The number is trimmed before matching, so " 01 " finds "01". When no row matches, 0
            // is returned, and that 0 is cached because it is not null. A null strNumber throws on
            // Trim.
            long id = DBUtils.ExecuteScalar<long>(ctx, sql, 0, new SqlParam("@FNumber", KDDbType.String, strNumber.Trim()));
            
            CallContext.SetData(cacheKey, id);
            return id;
        }

        /// <summary>
        /// Picks the currency number for a formula: the explicit parameter, or the report's own
        /// currency when the parameter is blank or the literal "ZHBWB". It returns string.Empty
        /// when nothing is found.
        /// </summary>
        public static string GetDefaultCurrencyNumer(Context ctx, EKDReport ekdReport, FormulaDefaultParams defaultParams)
        {
            string currNum = defaultParams.CurrencyNumber;

            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(currNum) || StringUtils.EqualsIgnoreCase(currNum, "ZHBWB"))
            {
                // A report currency id of 0 or less means the report has none, so currNum stays as
                // passed; e.g. "ZHBWB" with FCurrencyID 0 comes back as "ZHBWB".
                if (ekdReport.FCurrencyID > 0)
                {
                    currNum = GetBaseDataNumber(ctx, "T_BD_CURRENCY", "FCURRENCYID", ekdReport.FCurrencyID);
                }
            }

            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(currNum))
            {
                return string.Empty;
            }

            return currNum;
        }

        /// <summary>
        /// Resolves (year, startPeriod, endPeriod) from formula arguments for the general-ledger
        /// case. Positive periods and years that IsValidYear accepts are kept as given; other
        /// values are offsets added to a base. Periods below 1 wrap by periodCount.
        /// </summary>
        public static Tuple<int, int, int> GetFuncYearPeriodByGL(Context ctx, EKDReport ekdReport, FormulaDefaultParams defaultParams, Tuple<int, int> currYearAndPeriod,
          string[] listArgs, int yearIndexInArgs, int startPeriodIndexInArgs, int endPeriodIndexInArgs, int periodCount = 12)
        {
            // 年
            bool IsContainNegative = false;
            int year = 0;

            // An argument that parses but fails IsValidYear is an offset, e.g. "-1" with base 2024
            // gives 2023. Text that does not parse leaves year at 0, because TryParse writes 0 to
            // its out value.
            if (int.TryParse(listArgs[yearIndexInArgs].ToString(), out year) && !year.ToString().IsValidYear())
            {
                int columnYear = defaultParams.Year;

                if (columnYear <= 0)
                {
                    // Sample and template reports take the base from currYearAndPeriod; other
                    // reports use their own FYear.
                    columnYear = ekdReport.FIsSample || ekdReport.FRptType == KDSEnums.enuReportType.Template ? currYearAndPeriod.Item1 : ekdReport.FYear;
                }

                // Records that the caller already stepped the year back, so a later period wrap
                // does not subtract a second year.
                IsContainNegative = year < 0;

                year += columnYear;
            }
            // 起始期间
            Tuple<int, int> tuple = CommonHelper.GetReportGLPeriodByCycle(ctx, ekdReport);

            int startPeriod = 0;

            // Only zero or negative start periods are relative; a positive start such as 3 is
            // returned unchanged.
            if (int.TryParse(listArgs[startPeriodIndexInArgs].ToString(), out startPeriod) && startPeriod <= 0)
            {
                int columnStartPriod = defaultParams.StartPeriod;

                if (columnStartPriod <= 0)
                {
                    // For ordinary reports the base start comes from GetReportGLPeriodByCycle's
                    // first item.
                    columnStartPriod = ekdReport.FIsSample  || ekdReport.FRptType == KDSEnums.enuReportType.Template ? currYearAndPeriod.Item2 : tuple.Item1;
                }

                startPeriod += columnStartPriod;

                // Example: base period 1 and argument -2 give -1, which becomes 11 with
                // periodCount 12. Year drops from 2024 to 2023 unless the year argument was itself
                // negative.
                if (startPeriod <= 0)
                {
                    startPeriod += periodCount;
                    year = IsContainNegative ? year : year - 1;
                }
            }
            // 结束期间
            int endPeriod = 0;

            // End periods wrap by periodCount the same way, but the year is never adjusted here,
            // so the returned year follows the start period's wrap only.
            if (int.TryParse(listArgs[endPeriodIndexInArgs].ToString(), out endPeriod) && endPeriod <= 0)
            {
                int columnEndPeriod = defaultParams.EndPeriod;

                if (columnEndPeriod <= 0)
                {
                    columnEndPeriod = ekdReport.FIsSample || ekdReport.FRptType == KDSEnums.enuReportType.Template ? currYearAndPeriod.Item2 : tuple.Item2;
                }

                endPeriod += columnEndPeriod;

                if (endPeriod <= 0)
                {
                    endPeriod += periodCount;
                }
            }

            // The year is 0 here when the year argument did not parse.
            return new Tuple<int, int, int>(year, startPeriod, endPeriod);
        }

        /// <summary>
        /// Report-property variant. It writes "0" back into blank argument slots and wraps periods
        /// by the book's real period count from GetBookMaxPeriod. It rejects ranges where only one
        /// end wraps and caps the end period at bookMaxPeriod. fetchDataTypeInArgs is not read.
        /// </summary>
        public static Tuple<int, int, int> GetFuncYearPeriodByReportProperty(Context ctx, ReportProperty reportProperty, Tuple<int, int> currYearAndPeriod,
          string[] listArgs, int fetchDataTypeInArgs, int yearIndexInArgs, int startPeriodIndexInArgs, int endPeriodIndexInArgs, int bookMaxPeriod = 12)
        {

            // A bookMaxPeriod of 0 is treated as 12, so the cap at the end never forces periods to
            // 0.
            if (bookMaxPeriod == 0)
            {
                bookMaxPeriod = 12;
            }
            // The book number is the text before the first comma of the first argument, e.g.
            // "A01,x" gives "A01". It is "" when the argument holds only commas.
            string[] firstArgParts = listArgs[0].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string bookNumber = firstArgParts.Length == 0 ? "" : firstArgParts[0];

            // 年

            bool IsContainNegative = false;
            int year = 0;
            // The caller's array is changed: a blank year slot becomes "0", so later readers of
            // listArgs see it as an offset.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(listArgs[yearIndexInArgs]))
            {
                listArgs[yearIndexInArgs] = "0";
            }
            if (int.TryParse(listArgs[yearIndexInArgs].ToString(), out year) && !year.ToString().IsValidYear())
            {
                int columnYear = reportProperty.AcctParameter.Year;

                if (columnYear <= 0)
                {
                    // Sample and template reports use the current year as the base; other reports
                    // use reportProperty.Year.
                    columnYear = reportProperty.IsSample || reportProperty.ReportType == (int)KDSEnums.enuReportType.Template ? currYearAndPeriod.Item1 : reportProperty.Year;
                }

                IsContainNegative = year < 0;

                year += columnYear;
            }

            // 起始期间
            Tuple<int, int> tuple = CommonHelper.GetReportGLPeriodByCycle(ctx, reportProperty);

            bool bIsStartDiffYears = false;
            int startPeriod = 0;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(listArgs[startPeriodIndexInArgs]))
            {
                listArgs[startPeriodIndexInArgs] = "0";
            }
            if (int.TryParse(listArgs[startPeriodIndexInArgs].ToString(), out startPeriod) && startPeriod <= 0)
            {
                int columnStartPriod = reportProperty.AcctParameter.StartPeriod;

                if (columnStartPriod <= 0)
                {
                    columnStartPriod = reportProperty.IsSample || reportProperty.ReportType == (int)KDSEnums.enuReportType.Template ?
                      currYearAndPeriod.Item2 : tuple.Item1;
                }

                startPeriod += columnStartPriod;

                if (startPeriod <= 0)
                {
                    bIsStartDiffYears = true;
                    // The year is stepped back before the count is read, so the wrap uses the
                    // previous year's period count. Example: base 1, argument -1 gives 0; year
                    // 2024 becomes 2023, and a 2023 count of 12 makes the start 12.
                    year = IsContainNegative ? year : year - 1;
                    // Adjust periods are counted unless ExcludeAdjustVch is set, so a book with
                    // adjust periods up to 14 can wrap to 14 instead of 12.
                    startPeriod += GetBookMaxPeriod(ctx, bookNumber, !reportProperty.AcctParameter.ExcludeAdjustVch, year);
                }
            }

            // 结束期间
            bool bIsEndDiffYears = false;
            int endPeriod = 0;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(listArgs[endPeriodIndexInArgs]))
            {
                listArgs[endPeriodIndexInArgs] = "0";
            }
            if (int.TryParse(listArgs[endPeriodIndexInArgs].ToString(), out endPeriod) && endPeriod <= 0)
            {
                int columnEndPeriod = reportProperty.AcctParameter.EndPeriod;

                if (columnEndPeriod <= 0)
                {
                    columnEndPeriod = reportProperty.IsSample || reportProperty.ReportType == (int)KDSEnums.enuReportType.Template ?
                       currYearAndPeriod.Item2 : tuple.Item2;
                }

                endPeriod += columnEndPeriod;

                if (endPeriod <= 0)
                {
                    bIsEndDiffYears = true;
                    // The end wrap reads the count for the year as already adjusted by the start
                    // wrap, and does not change the year again.
                    endPeriod += GetBookMaxPeriod(ctx, bookNumber, !reportProperty.AcctParameter.ExcludeAdjustVch, year);
                }
            }
            // Throws when only one bound wrapped, e.g. start 11 of the previous year with end 2 of
            // the current one, because a single year cannot be returned for that range.
            if (bIsStartDiffYears != bIsEndDiffYears)
            {
                // 期间跨年不支持
                throw new KDBusinessException("PeriodCalculateYearError", ResManager.LoadKDString("期间段不支持跨年","002407000003978",SubSystemType.FORMULA));
            }

            //最大期间应小于账簿期间数
            endPeriod = endPeriod > bookMaxPeriod ? bookMaxPeriod : endPeriod;

            // The end period has been capped at bookMaxPeriod by this point (e.g. 14 with a cap of
            // 12 gives 12); the start period is not capped.
            return new Tuple<int, int, int>(year, startPeriod, endPeriod);
        }


        public static Tuple<int, int, int> GetFuncYearPeriodByReportProperty(Context ctx, ReportProperty reportProperty, Tuple<int, int> currYearAndPeriod,
          string[] listArgs, int yearIndexInArgs, int startPeriodIndexInArgs, int endPeriodIndexInArgs, int bookMaxPeriod = 12)
        {
            // Forwards to the full overload with -1 as the fetch-data-type index, which that
            // overload does not use.
            return GetFuncYearPeriodByReportProperty(ctx, reportProperty, currYearAndPeriod, listArgs, -1,
              yearIndexInArgs, startPeriodIndexInArgs, endPeriodIndexInArgs, bookMaxPeriod);
        }


        /// <summary>
        /// Resolves only the year, using the same base rules as the period resolvers, and writes it
        /// back into listArgs as text. A relative "-1" is stored as e.g. "2023", and unparsable
        /// text is stored as "0".
        /// </summary>
        public static int GetFuncYearByReportProperty(ReportProperty reportProperty, Tuple<int, int> currYearAndPeriod, string[] listArgs, int yearIndexInArgs)
        {
            int year = 0;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(listArgs[yearIndexInArgs]))
            {
                listArgs[yearIndexInArgs] = "0";
            }
            if (int.TryParse(listArgs[yearIndexInArgs].ToString(), out year) && !year.ToString().IsValidYear())
            {
                int columnYear = reportProperty.AcctParameter.Year;

                if (columnYear <= 0)
                {
                    columnYear = reportProperty.IsSample || reportProperty.ReportType == (int)KDSEnums.enuReportType.Template ? currYearAndPeriod.Item1 : reportProperty.Year;
                }

                year += columnYear;
            }
            listArgs[yearIndexInArgs] = year.ToString();
            return year;
        }

        /// <summary>
        /// Returns year minus one when the relative end period wraps below 1, and year unchanged
        /// otherwise. Example: end "-3" with base end period 2 gives -1, so 2024 becomes 2023.
        /// </summary>
        public static int GetFuncYearByReportProperty(Context ctx, ReportProperty reportProperty, Tuple<int, int> currYearAndPeriod, string endPeriod, int year)
        {
            int eper = 0;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(endPeriod))
            {
                endPeriod = "0";
            }
            // A positive end period such as "5" never changes the year.
            if (int.TryParse(endPeriod, out eper) && eper <= 0)
            {
                int columnEndPeriod = reportProperty.AcctParameter.EndPeriod;

                if (columnEndPeriod <= 0)
                {
                    // For ordinary reports the base end period is the second item from
                    // GetReportGLPeriodByCycle.
                    columnEndPeriod = reportProperty.IsSample || reportProperty.ReportType == (int)KDSEnums.enuReportType.Template ? currYearAndPeriod.Item2 : CommonHelper.GetReportGLPeriodByCycle(ctx, reportProperty).Item2;
                }

                eper += columnEndPeriod;

                if (eper <= 0)
                {
                    year--;
                }
            }
            return year;
        }

        /// <summary>
        /// 公式计算期间年份处理 负数处理
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="reportProperty"></param>
        /// <param name="currYearAndPeriod"></param>
        /// <param name="listArgs"></param>
        /// <param name="yearIndexInArgs"></param>
        /// <returns></returns>
        public static int GetFuncYearByReportProperty(Context ctx, ReportProperty reportProperty, Tuple<int, int> currYearAndPeriod,
            string[] listArgs, int yearIndexInArgs)
        {
            // 年
            int year = 0;
            // Same steps as the overload without ctx; ctx is not read. The resolved year is
            // written back into listArgs.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(listArgs[yearIndexInArgs]))
            {
                listArgs[yearIndexInArgs] = "0";
            }
            if (int.TryParse(listArgs[yearIndexInArgs].ToString(), out year) && !year.ToString().IsValidYear())
            {
                int columnYear = reportProperty.AcctParameter.Year;

                if (columnYear <= 0)
                {
                    columnYear = reportProperty.IsSample || reportProperty.ReportType == (int)KDSEnums.enuReportType.Template ? currYearAndPeriod.Item1 : reportProperty.Year;
                }

                year += columnYear;
            }
            listArgs[yearIndexInArgs] = year.ToString();

            return year;
        }


         /// <summary>
         /// Resolves (year, startPeriod, endPeriod) using an accounting-policy calendar. The base
         /// year and period come from reportProperty.Year and reportProperty.Period unless
         /// AcctParameter holds usable values. The wrap count comes from GetPeriodCount for the
         /// given cycle.
         /// </summary>
         public static Tuple<int, int, int> GetYearPeriodByReportProperty(Context ctx, KDSEnums.enuCycle cycle, ReportProperty reportProperty,
          long acctPolicyId, string[] listArgs, int yearIndexInArgs, int startPeriodIndexInArgs, int endPeriodIndexInArgs)
        {
            listArgs[yearIndexInArgs] = ObjectUtils.IsNullOrEmptyOrWhiteSpace(listArgs[yearIndexInArgs]) ? "0" : listArgs[yearIndexInArgs];

            bool bNegative = false;
            int year = 0;

            // A year argument that IsValidYear accepts is used as-is; any other value is treated
            // as relative.
            if (!listArgs[yearIndexInArgs].IsValidYear())
            {
                if (!reportProperty.AcctParameter.Year.ToString().IsValidYear())
                {
                    // listArgs[yearIndexInArgs] : 年份参数
                    var tempYearParamValue = Convert.ToInt32(listArgs[yearIndexInArgs] ?? "0") < 0 ? Convert.ToInt32(listArgs[yearIndexInArgs]) :
                                            reportProperty.AcctParameter.Year < 0 ? reportProperty.AcctParameter.Year : 0;

                    bNegative = tempYearParamValue < 0;

                    // Example: argument "-1" with reportProperty.Year 2024 gives 2023 and marks
                    // the year as already stepped back.
                    year = reportProperty.Year + tempYearParamValue;
                }
                else
                {
                    // A valid AcctParameter.Year wins outright, and any relative year argument is
                    // ignored: "-1" with AcctParameter.Year 2023 gives 2023.
                    year = reportProperty.AcctParameter.Year;
                }
            }
            else
            {
                year = Convert.ToInt32(listArgs[yearIndexInArgs]);
            }

            // The period count is read for the year resolved so far, before any wrap steps it
            // back.
            int maxPeriodCount = GetPeriodCount(ctx, cycle, acctPolicyId, year);

            // Convert.ToInt32 throws FormatException for non-numeric text; only blank text becomes
            // 0.
            int startPeriod = Convert.ToInt32(ObjectUtils.IsNullOrEmptyOrWhiteSpace(listArgs[startPeriodIndexInArgs]) ? "0" : listArgs[startPeriodIndexInArgs]);

            if (startPeriod <= 0)
            {
                if (reportProperty.AcctParameter.StartPeriod <= 0)
                {
                    // listArgs[startPeriodIndexInArgs] : 起始期间参数
                    var tempPeridValue = startPeriod < 0 ? startPeriod :
                                     reportProperty.AcctParameter.StartPeriod < 0 ? reportProperty.AcctParameter.StartPeriod : 0;


                    startPeriod = reportProperty.Period + tempPeridValue;
                }
                else
                {
                    // A positive AcctParameter.StartPeriod is the base, e.g. 3 with argument -1
                    // gives 2.
                    startPeriod = reportProperty.AcctParameter.StartPeriod + startPeriod;
                }

                if (startPeriod <= 0)
                {
                    // Example: Period 1 and argument -2 give -1, which becomes 11 with 12 periods.
                    // The year steps back unless the year argument was negative.
                    startPeriod = startPeriod + maxPeriodCount;
                    year = bNegative ? year : year - 1;
                }
            }
            int endPeriod = Convert.ToInt32(ObjectUtils.IsNullOrEmptyOrWhiteSpace(listArgs[endPeriodIndexInArgs]) ? "0" : listArgs[endPeriodIndexInArgs]);

            if (endPeriod <= 0)
            {
                if (reportProperty.AcctParameter.EndPeriod <= 0)
                {
                    // listArgs[endPeriodIndexInArgs] : 结束期间参数
                    var tempPeridValue = endPeriod < 0 ? endPeriod :
                                    reportProperty.AcctParameter.EndPeriod < 0 ? reportProperty.AcctParameter.EndPeriod : 0;

                    // The end period uses reportProperty.Period as its base, the same as the
                    // start.
                    endPeriod = reportProperty.Period + tempPeridValue;
                }
                else
                {
                    endPeriod = reportProperty.AcctParameter.EndPeriod + endPeriod;
                }

                if (endPeriod <= 0)
                {
                    // The end wrap reuses the same period count and leaves the year alone.
                    endPeriod = endPeriod + maxPeriodCount;
                }
            }

            return new Tuple<int, int, int>(year, startPeriod, endPeriod);
        }

        /// <summary>
        /// 根据会计政策Id、年份、期间号取会计日历当前期间结束日期
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctPolicyId"></param>
        /// <param name="year"></param>
        /// <param name="period"></param>
        /// <returns></returns>
        public static DateTime GetAccountCalendarEndDate(Context ctx, long acctPolicyId, int year, int period)
        {
            // Cached per policy, year and period within the call context, including when the
            // fallback date is returned.
            string cacheKey = GetCacheKey(ctx, $"{acctPolicyId}_{year}_{period}", "GetAccountCalendarEndDate");
            object objInCacheValue = CallContext.GetData(cacheKey);
            if (objInCacheValue != null) return Convert.ToDateTime(objInCacheValue);

            // Policy links to calendar through FACCTCALENDARID, and calendar rows link to their
            // periods by FID.
            string strSql = @"SELECT C.FPERIODENDDATE FROM T_BD_ACCOUNTCALENDAR B INNER JOIN T_BD_ACCOUNTPERIOD C ON C.FID=B.FID
                                        INNER JOIN T_FA_ACCTPOLICY FA ON FA.FACCTCALENDARID = B.FID
                              WHERE FA.FACCTPOLICYID=@FACCTPOLICYID AND C.FYEAR=@FYEAR AND C.FPERIOD=@FPERIOD";

            // The fallback date is built before the query runs, so a period below 1 gives month 0
            // and DateTime throws even when the calendar has a matching row.
            List<SqlParam> paramList = new List<SqlParam>
            {
                new SqlParam("@FACCTPOLICYID", KDDbType.Int64, acctPolicyId ),
                new SqlParam("@FYEAR", KDDbType.Int32, year),
                new SqlParam("@FPERIOD", KDDbType.Int32, period)
            };
            // The fallback when no calendar row matches is the last day of calendar month
            // 'period'. For example, year 2024 and period 2 give 2024-02-29; an adjustment period
            // past 12 gives the year's last day.
            DateTime dtDefaultEndDate = new DateTime(year, Math.Min(period, 12), 1).AddMonths(1).AddDays(-1);
            DateTime dtEndDate = DBUtils.ExecuteScalar<DateTime>(ctx, strSql, dtDefaultEndDate, paramList.ToArray());

            CallContext.SetData(cacheKey, dtEndDate);
            return dtEndDate;
        }

        /// <summary>
        /// 账簿启用期间
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctBookId"></param>
        /// <returns></returns>
        public static int GetBookStartYearPeriod(Context ctx, long acctBookId)
        {
            // Returns the book's start as year*100+period and caches it per book id.
            string cacheKey = GetCacheKey(ctx, $"{acctBookId}", "GetBookStartYearPeriod");
            object objInCacheValue = CallContext.GetData(cacheKey);
            if (objInCacheValue != null) return Convert.ToInt32(objInCacheValue);

            int yp = 0;
            string strSql = "select FSTARTYEAR,FSTARTPERIOD from T_BD_ACCOUNTBOOK where FBOOKID=@FBOOKID";
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, strSql, new SqlParam("@FBOOKID", KDDbType.Int64, acctBookId)))
            {
                if (dr.Read())
                {
                    // Example: start year 2023 and start period 4 give 202304.
                    yp = Convert.ToInt32(dr["FSTARTYEAR"]) * 100 + Convert.ToInt32(dr["FSTARTPERIOD"]);
                }
            }

            // 0 is returned and cached when the book id has no row.
            CallContext.SetData(cacheKey, yp);
            return yp;
        }

        /// <summary>
        /// 账簿当前期间(顺序号)
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctBookId"></param>
        /// <returns></returns>
        public static int GetBookCurrentYearPeriod(Context ctx, long acctBookId)
        {
            // Same encoding as GetBookStartYearPeriod, but for the book's current year and period,
            // e.g. 2024 and 7 give 202407.
            string cacheKey = GetCacheKey(ctx, $"{acctBookId}", "GetBookCurrentYearPeriod");
            object objInCacheValue = CallContext.GetData(cacheKey);
            if (objInCacheValue != null) return Convert.ToInt32(objInCacheValue);

            int yp = 0;
            string strSql = "select FCurrentYear, FCurrentPeriod from T_BD_ACCOUNTBOOK where FBOOKID=@FBOOKID";
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, strSql, new SqlParam("@FBOOKID", KDDbType.Int64, acctBookId)))
            {
                if (dr.Read())
                {
                    yp = Convert.ToInt32(dr["FCurrentYear"]) * 100 + Convert.ToInt32(dr["FCurrentPeriod"]);
                }
            }

            CallContext.SetData(cacheKey, yp);
            return yp;
        }

        /// <summary>
        /// 账簿最大期间数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctBookId"></param>
        /// <param name="bIsContainAdjustPeriod"></param>
        /// <returns></returns>
        public static int GetBookMaxPeriod(Context ctx, long acctBookId, bool bIsContainAdjustPeriod, int iYear, bool bIsIncludeClosePeriod = true)
        {
            // Every argument is part of the key, so each book, year and flag combination is cached
            // separately.
            string cacheKey = GetCacheKey(ctx, $"{acctBookId}_{ bIsContainAdjustPeriod}_{iYear}_{bIsIncludeClosePeriod}", "GetBookMaxPeriodById");
            object objInCacheValue = CallContext.GetData(cacheKey);
            if (objInCacheValue != null) return Convert.ToInt32(objInCacheValue);

            int iMaxPeriod = 0;

            // Adjust periods are read only when asked for; otherwise the calendar count below is
            // used directly.
            if (bIsContainAdjustPeriod)
            {
                StringBuilder strSql = new StringBuilder();
                strSql.Append(" SELECT MAX(FADJUSTPERIOD) FADJUSTPERIOD FROM T_GL_ADJUSTPERIOD WHERE FBOOKID=@FBOOKID AND FYEAR=@FYEAR ");
                if (!bIsIncludeClosePeriod)
                {
                    // With closed periods excluded, only adjust rows whose FADJUSTSTATUS is '1'
                    // count toward the maximum.
                    strSql.Append(" AND FADJUSTSTATUS='1' ");
                }
                List<SqlParam> pars = new List<SqlParam>
                {
                  new SqlParam("@FBOOKID", KDDbType.Int64, acctBookId),
                  new SqlParam("@FYEAR", KDDbType.Int32, iYear)
                };
                // 0 is passed as the default, so a year with no adjust rows falls through to the
                // calendar.
                iMaxPeriod = DBUtils.ExecuteScalar<int>(ctx, strSql.ToString(), 0, pars.ToArray());

            }

            // Fallback to the calendar's FPERIODCOUNT, e.g. a 12-period calendar gives 12. The
            // result is 0 when the book has no active calendar link.
            if (iMaxPeriod == 0)
            {
                iMaxPeriod = GetBookMaxPeriodFromCalendar(ctx, acctBookId);
            }

            CallContext.SetData(cacheKey, iMaxPeriod);
            return iMaxPeriod;
        }

        /// <summary>
        /// 账簿最大期间数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctBookId"></param>
        /// <param name="bIsContainAdjustPeriod"></param>
        /// <returns></returns>
        public static int GetBookMaxPeriod(Context ctx, string strBookNumber, bool bIsContainAdjustPeriod, int iYear, bool bIsIncludeClosePeriod = true)
        {
            // Resolves the book id from its number with GetAcctBookIdByNumber and then uses the
            // id-based overload and its cache.
            long acctBookId = KDSCalSvcCommonFunction.GetAcctBookIdByNumber(ctx, strBookNumber);

            return KDSCalSvcCommonFunction.GetBookMaxPeriod(ctx, acctBookId, bIsContainAdjustPeriod, iYear, bIsIncludeClosePeriod);
        }

        /// <summary>
        /// 账簿最大期间数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="bIsContainAdjustPeriod"></param>
        /// <param name="bIsIncludeClosePeriod"></param>
        /// <returns></returns>
        public static Dictionary<string, int> GetBookMaxPeriod(Context ctx, bool bIsContainAdjustPeriod, bool bIsIncludeClosePeriod = true)
        {
            // The key has fixed "0" slots for book and year, so one dictionary covering all books
            // is cached per flag pair.
            string cacheKey = GetCacheKey(ctx, $"{0}_{ bIsContainAdjustPeriod}_{0}_{bIsIncludeClosePeriod}", "GetBookMaxPeriods");
            object objInCacheValue = CallContext.GetData(cacheKey);
            if (objInCacheValue != null) return objInCacheValue as Dictionary<string, int>;

            // Calendar counts are keyed by book number. They are loaded even on the adjust path,
            // where they serve as the fallback.
            Dictionary<string, int> dicMaxPeriod = KDSCalSvcCommonFunction.GetBookMaxPeriodFromCalendar(ctx);

            if (bIsContainAdjustPeriod)
            {
                StringBuilder strSql = new StringBuilder();
                // The LEFT JOIN keeps books with no adjust rows; their FYEAR and FADJUSTPERIOD
                // come back null.
                strSql.Append(" SELECT A.FNUMBER,B.FYEAR,MAX(B.FADJUSTPERIOD) FADJUSTPERIOD FROM T_BD_ACCOUNTBOOK A LEFT JOIN T_GL_ADJUSTPERIOD B ON B.FBOOKID=A.FBOOKID ");
                if (!bIsIncludeClosePeriod)
                {
                    // The status test is appended to the join condition, not to a WHERE clause, so
                    // books without qualifying rows still appear with a null year.
                    strSql.Append(" AND B.FADJUSTSTATUS='1' ");
                }
                strSql.Append(" GROUP BY A.FNUMBER,B.FYEAR ");

                Dictionary<string, int> dicAdjustMaxPeriod = new Dictionary<string, int>();

                string strKey = string.Empty;
                int iMaxPeriod = 0;
                using (IDataReader reader = DBUtils.ExecuteReader(ctx, strSql.ToString()))
                {
                    while (reader.Read())
                    {
                        // Keys are "number_year" when a year exists, e.g. "B01_2024", and just
                        // "number" for books with no adjust rows.
                        strKey = reader["FNUMBER"].ToString() + (ObjectUtils.IsNullOrEmptyOrWhiteSpace(reader["FYEAR"]) ? string.Empty : "_" + reader["FYEAR"].ToString());
                        iMaxPeriod = Convert.ToInt32(ObjectUtils.IsNullOrEmptyOrWhiteSpace(reader["FADJUSTPERIOD"]) ? "0" : reader["FADJUSTPERIOD"].ToString());
                        if (iMaxPeriod == 0)
                        {
                            // A zero maximum falls back to the calendar count by plain book
                            // number; a missing number leaves 0, because TryGetValue writes the
                            // default.
                            dicMaxPeriod.TryGetValue(reader["FNUMBER"].ToString(), out iMaxPeriod);

                        }
                        // Add throws ArgumentException on a repeated key, which the GROUP BY on
                        // number and year keeps from happening for distinct book numbers.
                        dicAdjustMaxPeriod.Add(strKey, iMaxPeriod);
                    }
                }
                    

                // The two return paths key differently: callers look up "number_year" or "number"
                // when adjust periods are included, and "number" otherwise.
                CallContext.SetData(cacheKey, dicAdjustMaxPeriod);
                return dicAdjustMaxPeriod;
            }

            CallContext.SetData(cacheKey, dicMaxPeriod);
            return dicMaxPeriod;
        }

        /// <summary>
        /// 账簿最大期间数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="lBookId"></param>
        /// <returns></returns>
        private static int GetBookMaxPeriodFromCalendar(Context ctx, long lBookId)
        {
            // Only books whose FDOCUMENTSTATUS is not 'Z' are matched; 0 is returned when none is.
            // This method does not cache; its caller does.
            string sql = string.Format(@"SELECT FPERIODCOUNT FROM T_BD_ACCOUNTCALENDAR A INNER JOIN T_BD_ACCOUNTBOOK B ON A.FID=B.FPERIODID WHERE B.FBOOKID=@FBOOKID AND B.FDOCUMENTSTATUS <> 'Z'");
            SqlParam param = new SqlParam("@FBOOKID", KDDbType.Int64, lBookId);

            return DBUtils.ExecuteScalar<int>(ctx, sql, 0, param);
        }

        /// <summary>
        /// 账簿最大期间数
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private static Dictionary<string, int> GetBookMaxPeriodFromCalendar(Context ctx)
        {
            Dictionary<string, int> dicBaseMaxPeriod = new Dictionary<string, int>();

            string sql = string.Format(@"SELECT B.FNUMBER,A.FPERIODCOUNT FROM T_BD_ACCOUNTCALENDAR A INNER JOIN T_BD_ACCOUNTBOOK B ON A.FID=B.FPERIODID WHERE B.FDOCUMENTSTATUS <> 'Z'");
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (dataReader.Read())
                {
                    // Add throws ArgumentException if two active books share a number.
                    dicBaseMaxPeriod.Add(dataReader["FNUMBER"].ToString(), Convert.ToInt32(dataReader["FPERIODCOUNT"]));
                }
            }

            return dicBaseMaxPeriod;
        }



        /// <summary>
        /// Loads wizard-scheme objects for the given ids from the view service's cache, keyed by
        /// id. It returns null, not an empty dictionary, when nothing matches.
        /// </summary>
        public static Dictionary<long, DynamicObject> GetWizardSchemeData(Context ctx, List<long> wizardSchemeIds)
        {
            ViewService viewService = new ViewService();

            // Scheme fields to load: item, data types, year/period, fill direction, dimension and
            // access-formula settings.
            List<SelectorItemInfo> selectors = SelectorItemInfo.CreateItems("FID", "FItemId", "FDynItemDataTypeID", "FItemDataTypeId", "FYear", "FPeriod", "FFillDirection", "FDimensionID",
                         "FDataGroupLevel", "FIsAccessFormula", "FAccessFormula", "FElimTypeID", "FTRANSACTIONTYPEID", "FCanInputDim", "FDefRowCol", "FIncludeSum", "FIsTransBalance", "FFieldKey", "FFIELDTITLE", "FISSHOWINRPT", "FAccessFormulaParams", "FIsAccFlaIsItemFla", "FStypeType", "FDATADIRECTION");

            selectors.AddRange(SelectorItemInfo.CreateItems("FAcctBookId", "FCurrencyId", "FAccessDataTypeId", "FAccessType", "FAccessYear", "FAccessEndPeriod", "FAccessStarPeriod"));

            // Dotted paths also load names and numbers of the referenced item, data types and
            // dimension.
            selectors.AddRange(SelectorItemInfo.CreateItems("FItemId.FName", "FItemId.FNumber", "FDynItemDataTypeID.Name", "FItemDataTypeId.FName", "FDimensionID.FName", "FDimensionID.FDimensionSource"));

            // The ids are joined into the filter text, e.g. ids 5 and 9 give "FID IN (5,9)".
            DynamicObject[] dyns = viewService.LoadFromCache(ctx, "CR_WizardScheme", selectors, OQLFilter.CreateHeadEntityFilter($"FID IN ({string.Join(",", wizardSchemeIds)})"));

            if (dyns.Length > 0)
            {
                // Entries are keyed by the object's "ID" value; ToDictionary throws if two loaded
                // objects share an id.
                return dyns.ToDictionary(p => Convert.ToInt64(p[@"ID"]), p => p);
            }

            return null;
        }

    }
}
