/*
 * Holds the resolved arguments of an item-range function: a start and end item number, a data
 * dimension, a cycle, a currency, a unit, an item data type, a year and a start and end period.
 * The constructors only forward to KDSFunctionArg, so every property stays null or 0 until a
 * caller assigns it. The setters store values as they are, with no checks.
 */
using System;
using Kingdee.BOS.KDSReportEntity.Entity;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>
    /// 获取维度组合函数参数类
    /// </summary>
    [Serializable]
    public class KDSItemFunctionArg : KDSFunctionArg
    {
        /// <summary>
        /// This overload is used when the running report is available as an EKDReport; the next one
        /// takes a ReportProperty instead. Neither overload reads args into the properties here.
        /// </summary>
        public KDSItemFunctionArg(Context ctx, object[] args, EKDReport ekdReport)
            : base(ctx, args, ekdReport)
        {

        }

        /// <summary>
        /// Apart from the report type it passes on, this constructor does exactly the same as the
        /// one above.
        /// </summary>
        public KDSItemFunctionArg(Context ctx, object[] args, ReportProperty reportProperty)
            : base(ctx, args, reportProperty)
        {

        }

        /// <summary>
        /// 开始指标编码
        /// </summary>
        private string _strStartItemNumber;

        /// <summary>
        /// 开始指标编码
        /// </summary>
        public String StartItemNumber
        {
            // Returns null until it is set. Nothing checks that the start number comes before
            // EndItemNumber.
            get
            {
                return _strStartItemNumber;
            }
            set
            {
                _strStartItemNumber = value;
            }
        }

        /// <summary>
        /// 结束指标编码
        /// </summary>
        private string _strEndItemNumber;

        /// <summary>
        /// 结束指标编码
        /// </summary>
        public String EndItemNumber
        {
            // Stored and returned unchanged. The range it forms with StartItemNumber is not
            // checked against the item list.
            get
            {
                return _strEndItemNumber;
            }
            set
            {
                _strEndItemNumber = value;
            }
        }

        /// <summary>
        /// 指标引用数据的维度
        /// </summary>
        private String _strItemDimension;

        /// <summary>
        /// 指标引用数据的维度
        /// </summary>
        public String ItemDimension
        {
            // The dimension text is kept exactly as assigned; nothing trims it or checks it
            // against known dimensions.
            get
            {
                return _strItemDimension;
            }
            set
            {
                _strItemDimension = value;
            }
        }

        /// <summary>
        /// 周期ID
        /// </summary>
        private Int32 _iCycleId;

        /// <summary>
        /// 周期ID
        /// </summary>
        public Int32 CycleId
        {
            // Returns 0 when it has not been set, because the backing field is a plain Int32.
            get
            {
                return _iCycleId;
            }
            set
            {
                _iCycleId = value;
            }
        }

        /// <summary>
        /// 周期名称
        /// </summary>
        private String _cycleName;

        /// <summary>
        /// 周期名称
        /// </summary>
        public String CycleName
        {
            // The cycle name is stored independently of CycleId; nothing keeps the two consistent.
            get
            {
                return _cycleName;
            }
            set
            {
                _cycleName = value;
            }
        }

        /// <summary>
        /// 币别编码
        /// </summary>
        private String _currencyNumber;

        /// <summary>
        /// 币别编码
        /// </summary>
        public String CurrencyNumber
        {
            // Returns null until it is set. The value is not checked against known currencies.
            get
            {
                return _currencyNumber;
            }
            set
            {
                _currencyNumber = value;
            }
        }

        /// <summary>
        /// 单位
        /// </summary>
        private String _currUnitNumber;

        /// <summary>
        /// 单位
        /// </summary>
        public String CurrUnitNumber
        {
            // Like the currency, this is plain text and is returned unchanged.
            get
            {
                return _currUnitNumber;
            }
            set
            {
                _currUnitNumber = value;
            }
        }

        /// <summary>
        /// 指标数据类型编码
        /// </summary>
        private string _rptItemDataTypeNumber;

        /// <summary>
        /// 指标数据类型编码
        /// </summary>
        public String ItemDataTypeNumber
        {
            // The getter and setter both use the _rptItemDataTypeNumber field, which differs in
            // name from the property.
            get
            {
                return _rptItemDataTypeNumber;
            }
            set
            {
                _rptItemDataTypeNumber = value;
            }
        }

        /// <summary>
        /// The year is stored as an absolute value. Unlike DItemFormulaFunction's arguments, no 0
        /// or negative offset is resolved here.
        /// </summary>
        private int _year;
        /// <summary>
        /// 年
        /// </summary>
        public int Year
        {
            get
            {
                return _year;
            }
            set
            {
                _year = value;
            }
        }

        /// <summary>
        /// 开始期间
        /// </summary>
        private Int32 _startPeriod;
        /// <summary>
        /// 开始期间
        /// </summary>
        public Int32 StartPeriod
        {
            // Start and end periods are separate fields; nothing makes sure StartPeriod is less
            // than or equal to EndPeriod.
            get
            {
                return _startPeriod;
            }
            set
            {
                _startPeriod = value;
            }
        }

        /// <summary>
        /// 结束期间
        /// </summary>
        private Int32 _endPeriod;
        /// <summary>
        /// 结束期间
        /// </summary>
        public Int32 EndPeriod
        {
            // Returns 0 when it has not been set. A range with an end of 0 is passed on as it is.
            get
            {
                return _endPeriod;
            }
            set
            {
                _endPeriod = value;
            }
        }

    }
}
