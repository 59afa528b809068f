// Stand-in for the host's user parameter, time, report info and report update services
// (implementations of the Kingdee.BOS.Contracts interfaces): user parameters and reports are read
// from tables of the context's database, the time is the machine's clock.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportEntity.Entity;

namespace Kingdee.BOS.App.Core
{
    /// <summary>
    /// The values users saved, from T_HOST_USERPARAMETER (FUSERID, FFORMID, FKEY, FVALUE).
    /// </summary>
    public class UserParameterService : IUserParameterService
    {
        /// <summary>
        /// The value a user saved for a form and key, or "" when there is none. A userId of 0 or
        /// less (the callers pass -1 and 0) means the context's user.
        /// </summary>
        public string Load(Context ctx, string formId, long userId, string key)
        {
            return DBUtils.ExecuteScalar(ctx,
                "SELECT FVALUE FROM T_HOST_USERPARAMETER WHERE FUSERID = @UserId AND FFORMID = @FormId AND FKEY = @Key",
                "",
                new SqlParam("@UserId", KDDbType.Int64, userId > 0 ? userId : ctx.UserId),
                new SqlParam("@FormId", KDDbType.String, formId ?? ""),
                new SqlParam("@Key", KDDbType.String, key ?? ""));
        }
    }

    public class TimeService : ITimeService
    {
        /// <summary>
        /// The machine's local time.
        /// </summary>
        public DateTime GetSystemDateTime(Context ctx)
        {
            return DateTime.Now;
        }
    }

    /// <summary>
    /// Reports by id, from T_HOST_REPORT (FRPTID, FDATA): the report's binary serialised image
    /// in base 64.
    /// </summary>
    public class KDSReportInfoService : IKDSReportInfoService
    {
        /// <summary>
        /// Stores a report under its FRPTID, replacing one stored before.
        /// </summary>
        public static void Save(Context ctx, EKDReport report)
        {
            string data;
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, report);
                data = Convert.ToBase64String(stream.ToArray());
            }
            DBUtils.ExecuteScalar(ctx,
                "DELETE FROM T_HOST_REPORT WHERE FRPTID = @RptId; INSERT INTO T_HOST_REPORT (FRPTID, FDATA) VALUES (@RptId, @Data)",
                0,
                new SqlParam("@RptId", KDDbType.String, report.FRptID.ToString()),
                new SqlParam("@Data", KDDbType.String, data));
        }

        /// <summary>
        /// A new copy of the report stored for the id (without sheets unless loadSheets), or null
        /// when none is stored.
        /// </summary>
        public EKDReport GetReportDetail(Context ctx, KDSContext kdsContext, Guid reportId, bool loadSheets)
        {
            string data = DBUtils.ExecuteScalar(ctx, "SELECT FDATA FROM T_HOST_REPORT WHERE FRPTID = @RptId", "",
                new SqlParam("@RptId", KDDbType.String, reportId.ToString()));
            if (string.IsNullOrEmpty(data))
            {
                return null;
            }
            EKDReport report;
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(data)))
            {
                report = (EKDReport)new BinaryFormatter().Deserialize(stream);
            }
            if (!loadSheets)
            {
                report.Sheets.Clear();
            }
            return report;
        }
    }

    /// <summary>
    /// The item recalculation resolves this service but calls nothing on it.
    /// </summary>
    public class KDSReportUpdateService : IKDSReportUpdateService
    {
    }
}
