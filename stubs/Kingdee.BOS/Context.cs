// Stand-in for the platform session types (Kingdee.BOS): the Context a host hands the services,
// KDSContext, CalculateAppContext, the platform exceptions, LocaleValue and SqlParam.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Kingdee.BOS
{
    /// <summary>
    /// The session of one user on one database. DBId keys the setting that names the database file.
    /// </summary>
    [Serializable]
    public class Context
    {
        public Context()
        {
            UserLocale = new CultureInfo(2052);
            CurrentOrganizationInfo = new OrganizationInfo();
        }

        public string DBId { get; set; }

        public long UserId { get; set; }

        public CultureInfo UserLocale { get; set; }

        public OrganizationInfo CurrentOrganizationInfo { get; set; }

        public string GetAreaCacheKey()
        {
            return DBId;
        }
    }

    [Serializable]
    public class OrganizationInfo
    {
        public long ID { get; set; }

        public string Name { get; set; }
    }

    [Serializable]
    public class KDSContext
    {
        public KDSContext()
        {
            CustomParams = new Dictionary<string, object>();
        }

        public string SubSystemName { get; set; }

        public Dictionary<string, object> CustomParams { get; set; }
    }

    /// <summary>
    /// What a caller knows of the report it calculates for, without a report.
    /// </summary>
    public class CalculateAppContext
    {
        public Context Context { get; set; }

        public long AcctSystemID { get; set; }

        public long OrgId { get; set; }

        public long ProfitCenterId { get; set; }

        public long ScopeTypeID { get; set; }

        public long ScopeID { get; set; }

        public long CurrencyId { get; set; }

        public long CurrencyUnitId { get; set; }

        public int Year { get; set; }

        public int Period { get; set; }

        public int Cycle { get; set; }
    }

    [Serializable]
    public class KDException : Exception
    {
        public KDException(string code, string message)
            : base(message)
        {
            this.Code = code;
        }

        public KDException(string code, string message, Exception inner)
            : base(message, inner)
        {
            this.Code = code;
        }

        public string Code { get; private set; }
    }

    [Serializable]
    public class KDBusinessException : KDException
    {
        public KDBusinessException(string code, string message)
            : base(code, message)
        {
        }
    }

    [Serializable]
    public class LocaleValue
    {
        private readonly Dictionary<int, string> _values = new Dictionary<int, string>();

        public LocaleValue()
        {
        }

        public LocaleValue(string value)
            : this(value, 2052)
        {
        }

        public LocaleValue(string value, int localeId)
        {
            _values[localeId] = value;
        }

        public string this[int localeId]
        {
            get { string value; return _values.TryGetValue(localeId, out value) ? value : null; }
            set { _values[localeId] = value; }
        }

        public string ToString(CultureInfo locale)
        {
            return ToString(locale.LCID);
        }

        public string ToString(int localeId)
        {
            string value;
            if (_values.TryGetValue(localeId, out value))
            {
                return value;
            }
            return ToString();
        }

        public override string ToString()
        {
            foreach (string value in _values.Values)
            {
                return value;
            }
            return string.Empty;
        }
    }

    public enum KDDbType
    {
        AnsiString, String, Int32, Int64, Decimal, Date, DateTime, Boolean, udt_inttable, udt_varchartable
    }

    /// <summary>
    /// A named parameter of a SQL statement; udt_inttable and udt_varchartable take an array.
    /// </summary>
    [Serializable]
    public class SqlParam
    {
        public SqlParam(string name, KDDbType dbType, object value)
        {
            this.Name = name;
            this.DbType = dbType;
            this.Value = value;
        }

        public string Name { get; set; }

        public KDDbType DbType { get; set; }

        public object Value { get; set; }
    }
}
