// Stand-in for the spreadsheet control (FarPoint.Win.Spread and FarPoint.Win.Spread.Model): a plain
// in-memory grid of cells, each with value, formula, tag and style, a calc engine that evaluates
// cell formulas with the same parser as the platform formula engine (see CalcEngine.cs), and an XML
// form of a workbook that SpreadSerializer writes and FpSpread.Open reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using FarPoint.CalcEngine;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.KDSReportEntity.Expressions;

namespace FarPoint.Win.Spread
{
    /// <summary>
    /// A workbook: the sheets in order.
    /// </summary>
    public class FpSpread : IDisposable
    {
        public FpSpread()
        {
            Sheets = new SheetViewCollection();
        }

        public SheetViewCollection Sheets { get; private set; }

        /// <summary>
        /// Reads the sheets that SpreadSerializer.SaveXml wrote; they replace the current ones.
        /// </summary>
        public void Open(Stream stream)
        {
            SheetViewCollection sheets = new SheetViewCollection();
            foreach (XElement element in XDocument.Load(stream).Root.Elements("Sheet"))
            {
                sheets.Add(SpreadSerializer.ReadSheet(element));
            }
            Sheets = sheets;
        }

        /// <summary>
        /// Loads the formulas; with recalculate, every sheet is calculated.
        /// </summary>
        public void LoadFormulas(bool recalculate)
        {
            if (recalculate)
            {
                foreach (SheetView sheet in Sheets)
                {
                    sheet.RecalculateAll();
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public class SheetViewCollection : IEnumerable<SheetView>
    {
        private readonly List<SheetView> _sheets = new List<SheetView>();

        public int Count { get { return _sheets.Count; } }

        public SheetView this[int index] { get { return _sheets[index]; } }

        public void Add(SheetView sheet)
        {
            _sheets.Add(sheet);
        }

        public void Clear()
        {
            _sheets.Clear();
        }

        public IEnumerator<SheetView> GetEnumerator()
        {
            return _sheets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A sheet of the workbook; it shows the cells of its data model.
    /// </summary>
    public class SheetView : IDisposable
    {
        public SheetView()
            : this(new DefaultSheetDataModel())
        {
        }

        public SheetView(DefaultSheetDataModel model)
        {
            Models = new SheetModels(model);
            Cells = new CellCollection(this);
        }

        public string SheetName { get; set; }

        public SheetModels Models { get; private set; }

        private DefaultSheetDataModel Model { get { return (DefaultSheetDataModel)Models.Data; } }

        public CellCollection Cells { get; private set; }

        public int FrozenRowCount { get; set; }

        public int FrozenColumnCount { get; set; }

        public bool AutoCalculation
        {
            get { return Model.AutoCalculation; }
            set { Model.AutoCalculation = value; }
        }

        public int NonEmptyRowCount { get { return Model.NonEmptyRowCount; } }

        public int NonEmptyColumnCount { get { return Model.NonEmptyColumnCount; } }

        public int RowCount { get { return Model.RowCount; } }

        public int ColumnCount { get { return Model.ColumnCount; } }

        public object GetValue(int row, int column)
        {
            return Model.GetValue(row, column);
        }

        public void SetValue(int row, int column, object value)
        {
            Model.SetValue(row, column, value);
        }

        public string GetFormula(int row, int column)
        {
            return Model.GetFormula(row, column);
        }

        public void SetFormula(int row, int column, string formula)
        {
            Model.SetFormula(row, column, formula);
        }

        public object GetTag(int row, int column)
        {
            return Model.GetTag(row, column);
        }

        public void SetTag(int row, int column, object tag)
        {
            Model.SetTag(row, column, tag);
        }

        public void AddCustomFunction(FunctionInfo function)
        {
            Model.AddCustomFunction(function);
        }

        public void RecalculateAll()
        {
            Model.RecalculateAll();
        }

        public void Dispose()
        {
        }
    }

    public class SheetModels
    {
        public SheetModels(object data)
        {
            Data = data;
        }

        public object Data { get; private set; }
    }

    /// <summary>
    /// The cells of a sheet, by row and column, by A1 name, or as a block.
    /// </summary>
    public class CellCollection
    {
        private readonly SheetView _sheet;

        public CellCollection(SheetView sheet)
        {
            _sheet = sheet;
        }

        public Cell this[int row, int column]
        {
            get { return new Cell(_sheet, row, column, row, column); }
        }

        public Cell this[int row, int column, int row2, int column2]
        {
            get { return new Cell(_sheet, row, column, row2, column2); }
        }

        /// <summary>
        /// The cell of an A1 name, or null when the name is not a cell.
        /// </summary>
        public Cell this[string name]
        {
            get
            {
                int row, column;
                return CellReference.TryParse(name, out row, out column) ? new Cell(_sheet, row, column, row, column) : null;
            }
        }
    }

    public class Cell
    {
        private readonly SheetView _sheet;

        public Cell(SheetView sheet, int row, int column, int row2, int column2)
        {
            _sheet = sheet;
            RowIndex = row;
            ColumnIndex = column;
            RowIndex2 = row2;
            ColumnIndex2 = column2;
        }

        public int RowIndex { get; private set; }

        public int ColumnIndex { get; private set; }

        public int RowIndex2 { get; private set; }

        public int ColumnIndex2 { get; private set; }

        private CellStyle Style { get { return ((DefaultSheetDataModel)_sheet.Models.Data).GetStyle(RowIndex, ColumnIndex); } }

        public object Value
        {
            get { return _sheet.GetValue(RowIndex, ColumnIndex); }
            set { _sheet.SetValue(RowIndex, ColumnIndex, value); }
        }

        public string Formula
        {
            get { return _sheet.GetFormula(RowIndex, ColumnIndex); }
            set { _sheet.SetFormula(RowIndex, ColumnIndex, value); }
        }

        public object BackColor { get { return Style.BackColor; } set { Style.BackColor = value; } }

        public object ForeColor { get { return Style.ForeColor; } set { Style.ForeColor = value; } }

        public object Font { get { return Style.Font; } set { Style.Font = value; } }

        public object Border { get { return Style.Border; } set { Style.Border = value; } }

        public object Formatter { get { return Style.Formatter; } set { Style.Formatter = value; } }

        public object CellType { get { return Style.CellType; } set { Style.CellType = value; } }

        public Column Column { get { return new Column(((DefaultSheetDataModel)_sheet.Models.Data), ColumnIndex); } }

        public Row Row { get { return new Row(((DefaultSheetDataModel)_sheet.Models.Data), RowIndex); } }

        /// <summary>
        /// Clears the formulas of the block and keeps the values they gave.
        /// </summary>
        public void ResetFormula()
        {
            ((DefaultSheetDataModel)_sheet.Models.Data).ResetFormulas(RowIndex, ColumnIndex, RowIndex2, ColumnIndex2);
        }
    }

    public class Column
    {
        private readonly DefaultSheetDataModel _model;
        private readonly int _index;

        public Column(DefaultSheetDataModel model, int index)
        {
            _model = model;
            _index = index;
        }

        public float Width
        {
            get { return _model.GetColumnWidth(_index); }
            set { _model.SetColumnWidth(_index, value); }
        }
    }

    public class Row
    {
        private readonly DefaultSheetDataModel _model;
        private readonly int _index;

        public Row(DefaultSheetDataModel model, int index)
        {
            _model = model;
            _index = index;
        }

        public float Height
        {
            get { return _model.GetRowHeight(_index); }
            set { _model.SetRowHeight(_index, value); }
        }
    }

    /// <summary>
    /// Writes a workbook as XML that FpSpread.Open reads back: sheets with their names, sizes and
    /// frozen counts, cells with value, formula, tag and style, column widths and row heights.
    /// Values are kept with their type when they are plain values (text, numbers, dates, flags).
    /// </summary>
    public static class SpreadSerializer
    {
        public static void SaveXml(FpSpread spread, Stream stream, bool dataOnly)
        {
            XElement root = new XElement("Spread");
            foreach (SheetView sheet in spread.Sheets)
            {
                root.Add(WriteSheet(sheet));
            }
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false };
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                new XDocument(root).Save(writer);
            }
        }

        private static XElement WriteSheet(SheetView sheet)
        {
            DefaultSheetDataModel model = (DefaultSheetDataModel)sheet.Models.Data;
            XElement element = new XElement("Sheet",
                new XAttribute("Name", sheet.SheetName ?? string.Empty),
                new XAttribute("RowCount", model.RowCount),
                new XAttribute("ColumnCount", model.ColumnCount),
                new XAttribute("FrozenRowCount", sheet.FrozenRowCount),
                new XAttribute("FrozenColumnCount", sheet.FrozenColumnCount),
                new XAttribute("AutoCalculation", model.AutoCalculation));
            foreach (KeyValuePair<int, float> width in model.ColumnWidths)
            {
                element.Add(new XElement("Column", new XAttribute("Index", width.Key), new XAttribute("Width", width.Value)));
            }
            foreach (KeyValuePair<int, float> height in model.RowHeights)
            {
                element.Add(new XElement("Row", new XAttribute("Index", height.Key), new XAttribute("Height", height.Value)));
            }
            foreach (Tuple<int, int, CellData> cell in model.CellList())
            {
                XElement cellElement = new XElement("Cell", new XAttribute("Row", cell.Item1), new XAttribute("Col", cell.Item2));
                if (!string.IsNullOrEmpty(cell.Item3.Formula))
                {
                    cellElement.Add(new XAttribute("Formula", cell.Item3.Formula));
                }
                WriteValue(cellElement, "Value", cell.Item3.Value);
                WriteValue(cellElement, "Tag", cell.Item3.Tag);
                if (cell.Item3.Style != null)
                {
                    foreach (var property in typeof(CellStyle).GetProperties())
                    {
                        WriteValue(cellElement, property.Name, property.GetValue(cell.Item3.Style));
                    }
                }
                element.Add(cellElement);
            }
            return element;
        }

        internal static SheetView ReadSheet(XElement element)
        {
            DefaultSheetDataModel model = new DefaultSheetDataModel((int)element.Attribute("RowCount"), (int)element.Attribute("ColumnCount"));
            foreach (XElement column in element.Elements("Column"))
            {
                model.SetColumnWidth((int)column.Attribute("Index"), (float)column.Attribute("Width"));
            }
            foreach (XElement row in element.Elements("Row"))
            {
                model.SetRowHeight((int)row.Attribute("Index"), (float)row.Attribute("Height"));
            }
            foreach (XElement cellElement in element.Elements("Cell"))
            {
                int row = (int)cellElement.Attribute("Row");
                int column = (int)cellElement.Attribute("Col");
                model.SetValue(row, column, ReadValue(cellElement.Element("Value")));
                model.SetFormula(row, column, (string)cellElement.Attribute("Formula"));
                model.SetTag(row, column, ReadValue(cellElement.Element("Tag")));
                foreach (var property in typeof(CellStyle).GetProperties())
                {
                    XElement styleElement = cellElement.Element(property.Name);
                    if (styleElement != null)
                    {
                        property.SetValue(model.GetStyle(row, column), ReadValue(styleElement));
                    }
                }
            }
            model.AutoCalculation = (bool)element.Attribute("AutoCalculation");
            return new SheetView(model)
            {
                SheetName = (string)element.Attribute("Name"),
                FrozenRowCount = (int)element.Attribute("FrozenRowCount"),
                FrozenColumnCount = (int)element.Attribute("FrozenColumnCount")
            };
        }

        /// <summary>
        /// Writes a plain value with its type; other objects are not kept.
        /// </summary>
        private static void WriteValue(XElement parent, string name, object value)
        {
            if (value == null || !(value is IConvertible) || value is DBNull)
            {
                return;
            }
            string text;
            if (value is DateTime)
            {
                text = ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }
            else if (value is double || value is float)
            {
                text = ((IFormattable)value).ToString("R", CultureInfo.InvariantCulture);
            }
            else
            {
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            Type type = value.GetType();
            string typeName = type.Assembly == typeof(object).Assembly ? type.FullName : type.AssemblyQualifiedName;
            parent.Add(new XElement(name, new XAttribute("Type", typeName), text));
        }

        private static object ReadValue(XElement element)
        {
            if (element == null)
            {
                return null;
            }
            Type type = Type.GetType((string)element.Attribute("Type"), true);
            if (type == typeof(DateTime))
            {
                return DateTime.Parse(element.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            return type.IsEnum ? Enum.Parse(type, element.Value) : Convert.ChangeType(element.Value, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace FarPoint.Win.Spread.Model
{
    [Serializable]
    public class CellStyle
    {
        public object BackColor { get; set; }

        public object ForeColor { get; set; }

        public object Font { get; set; }

        public object Border { get; set; }

        public object Formatter { get; set; }

        public object CellType { get; set; }

        internal CellStyle Copy()
        {
            return (CellStyle)MemberwiseClone();
        }
    }

    /// <summary>
    /// What one cell holds.
    /// </summary>
    [Serializable]
    internal class CellData
    {
        public object Value;

        public string Formula;

        public object Tag;

        public CellStyle Style;

        /// <summary>
        /// A cell counts as empty when it has no value, formula or tag (a style alone does not count).
        /// </summary>
        public bool IsEmpty
        {
            get { return Value == null && string.IsNullOrEmpty(Formula) && Tag == null; }
        }

        public CellData Copy()
        {
            return new CellData { Value = Value, Formula = Formula, Tag = Tag, Style = Style == null ? null : Style.Copy() };
        }
    }

    /// <summary>
    /// The cells of a sheet. With AutoCalculation off, setting a formula only stores it; with it on,
    /// setting a formula or a value recalculates the sheet. RecalculateAll evaluates every formula
    /// (a formula reading another formula cell sees that cell's new value) and keeps the plain
    /// values of the other cells. The custom functions added to it are not serialised.
    /// </summary>
    [Serializable]
    public class DefaultSheetDataModel
    {
        private Dictionary<long, CellData> _cells = new Dictionary<long, CellData>();
        private Dictionary<int, float> _columnWidths = new Dictionary<int, float>();
        private Dictionary<int, float> _rowHeights = new Dictionary<int, float>();
        private int _rowCount;
        private int _columnCount;

        [NonSerialized]
        private Dictionary<string, FunctionInfo> _customFunctions;

        // While RecalculateAll runs: the functions and the formula cells not yet calculated.
        [NonSerialized]
        private FunctionsProvider _calcFunctions;
        [NonSerialized]
        private HashSet<long> _pending;

        // The non-empty extent, known until the cells change.
        [NonSerialized]
        private bool _extentKnown;
        [NonSerialized]
        private int _nonEmptyRowCount;
        [NonSerialized]
        private int _nonEmptyColumnCount;

        public DefaultSheetDataModel()
            : this(0, 0)
        {
        }

        public DefaultSheetDataModel(int rowCount, int columnCount)
        {
            _rowCount = rowCount;
            _columnCount = columnCount;
        }

        public const float DefaultColumnWidth = 60f;

        public const float DefaultRowHeight = 20f;

        public bool AutoCalculation { get; set; }

        /// <summary>
        /// The rows of the sheet; it grows to take in every cell that is set.
        /// </summary>
        public int RowCount { get { return _rowCount; } }

        public int ColumnCount { get { return _columnCount; } }

        /// <summary>
        /// The index of the last row with a value, formula or tag, plus one.
        /// </summary>
        public int NonEmptyRowCount
        {
            get
            {
                FindExtent();
                return _nonEmptyRowCount;
            }
        }

        public int NonEmptyColumnCount
        {
            get
            {
                FindExtent();
                return _nonEmptyColumnCount;
            }
        }

        internal IEnumerable<KeyValuePair<int, float>> ColumnWidths { get { return _columnWidths; } }

        internal IEnumerable<KeyValuePair<int, float>> RowHeights { get { return _rowHeights; } }

        private Dictionary<string, FunctionInfo> CustomFunctions
        {
            get { return _customFunctions ?? (_customFunctions = new Dictionary<string, FunctionInfo>(StringComparer.OrdinalIgnoreCase)); }
        }

        private static long Key(int row, int column)
        {
            if (row < 0 || column < 0)
            {
                throw new ArgumentOutOfRangeException(row < 0 ? "row" : "column");
            }
            return ((long)row << 32) | (uint)column;
        }

        private static int RowOf(long key)
        {
            return (int)(key >> 32);
        }

        private static int ColumnOf(long key)
        {
            return (int)(key & 0xFFFFFFFF);
        }

        private CellData Find(int row, int column)
        {
            CellData cell;
            return _cells.TryGetValue(Key(row, column), out cell) ? cell : null;
        }

        private CellData FindOrAdd(int row, int column)
        {
            long key = Key(row, column);
            CellData cell;
            if (!_cells.TryGetValue(key, out cell))
            {
                cell = new CellData();
                _cells.Add(key, cell);
                _rowCount = Math.Max(_rowCount, row + 1);
                _columnCount = Math.Max(_columnCount, column + 1);
            }
            return cell;
        }

        /// <summary>
        /// Keeps the non-empty extent up to date after a cell changed.
        /// </summary>
        private void Changed(int row, int column, CellData cell)
        {
            if (cell.IsEmpty)
            {
                _extentKnown = false;
            }
            else if (_extentKnown)
            {
                _nonEmptyRowCount = Math.Max(_nonEmptyRowCount, row + 1);
                _nonEmptyColumnCount = Math.Max(_nonEmptyColumnCount, column + 1);
            }
        }

        private void FindExtent()
        {
            if (_extentKnown)
            {
                return;
            }
            int rows = 0, columns = 0;
            foreach (KeyValuePair<long, CellData> cell in _cells)
            {
                if (!cell.Value.IsEmpty)
                {
                    rows = Math.Max(rows, RowOf(cell.Key) + 1);
                    columns = Math.Max(columns, ColumnOf(cell.Key) + 1);
                }
            }
            _nonEmptyRowCount = rows;
            _nonEmptyColumnCount = columns;
            _extentKnown = true;
        }

        /// <summary>
        /// The cells that hold something, as row, column and content.
        /// </summary>
        internal List<Tuple<int, int, CellData>> CellList()
        {
            return _cells.OrderBy(p => p.Key).Select(p => Tuple.Create(RowOf(p.Key), ColumnOf(p.Key), p.Value)).ToList();
        }

        /// <summary>
        /// Whether the cell has no value, formula or tag.
        /// </summary>
        internal bool IsEmptyCell(int row, int column)
        {
            CellData cell = Find(row, column);
            return cell == null || cell.IsEmpty;
        }

        /// <summary>
        /// A copy of the cells, sizes and styles, without the custom functions.
        /// </summary>
        internal DefaultSheetDataModel Copy()
        {
            DefaultSheetDataModel copy = new DefaultSheetDataModel(_rowCount, _columnCount) { AutoCalculation = AutoCalculation };
            foreach (KeyValuePair<long, CellData> cell in _cells)
            {
                copy._cells.Add(cell.Key, cell.Value.Copy());
            }
            copy._columnWidths = new Dictionary<int, float>(_columnWidths);
            copy._rowHeights = new Dictionary<int, float>(_rowHeights);
            return copy;
        }

        public object GetValue(int row, int column)
        {
            CellData cell = Find(row, column);
            return cell == null ? null : cell.Value;
        }

        public void SetValue(int row, int column, object value)
        {
            CellData cell = FindOrAdd(row, column);
            cell.Value = value;
            Changed(row, column, cell);
            if (AutoCalculation)
            {
                RecalculateAll();
            }
        }

        public string GetFormula(int row, int column)
        {
            CellData cell = Find(row, column);
            return cell == null || cell.Formula == null ? string.Empty : cell.Formula;
        }

        /// <summary>
        /// Stores the formula; an empty one clears the cell's formula and keeps its value.
        /// </summary>
        public void SetFormula(int row, int column, string formula)
        {
            bool clear = string.IsNullOrWhiteSpace(formula);
            CellData cell = clear ? Find(row, column) : FindOrAdd(row, column);
            if (cell == null)
            {
                return;
            }
            cell.Formula = clear ? null : formula;
            Changed(row, column, cell);
            if (AutoCalculation && !clear)
            {
                RecalculateAll();
            }
        }

        public object GetTag(int row, int column)
        {
            CellData cell = Find(row, column);
            return cell == null ? null : cell.Tag;
        }

        public void SetTag(int row, int column, object tag)
        {
            CellData cell = FindOrAdd(row, column);
            cell.Tag = tag;
            Changed(row, column, cell);
        }

        /// <summary>
        /// The style of the cell, which its setters change in place.
        /// </summary>
        public CellStyle GetStyle(int row, int column)
        {
            CellData cell = FindOrAdd(row, column);
            return cell.Style ?? (cell.Style = new CellStyle());
        }

        public float GetColumnWidth(int column)
        {
            float width;
            return _columnWidths.TryGetValue(column, out width) ? width : DefaultColumnWidth;
        }

        public void SetColumnWidth(int column, float width)
        {
            _columnWidths[column] = width;
            _columnCount = Math.Max(_columnCount, column + 1);
        }

        public float GetRowHeight(int row)
        {
            float height;
            return _rowHeights.TryGetValue(row, out height) ? height : DefaultRowHeight;
        }

        public void SetRowHeight(int row, float height)
        {
            _rowHeights[row] = height;
            _rowCount = Math.Max(_rowCount, row + 1);
        }

        /// <summary>
        /// Inserts an empty row at the index: the rows from there on move down one. AddRow(RowCount)
        /// appends a row.
        /// </summary>
        public void AddRow(int row)
        {
            lock (this)
            {
                _cells = _cells.ToDictionary(p => RowOf(p.Key) >= row ? Key(RowOf(p.Key) + 1, ColumnOf(p.Key)) : p.Key, p => p.Value);
                _rowHeights = _rowHeights.ToDictionary(p => p.Key >= row ? p.Key + 1 : p.Key, p => p.Value);
                _rowCount = Math.Max(_rowCount, row) + 1;
                _extentKnown = false;
            }
        }

        /// <summary>
        /// Clears the formulas of a block of cells and keeps the values they gave.
        /// </summary>
        internal void ResetFormulas(int row, int column, int row2, int column2)
        {
            foreach (KeyValuePair<long, CellData> cell in _cells)
            {
                int r = RowOf(cell.Key), c = ColumnOf(cell.Key);
                if (r >= row && r <= row2 && c >= column && c <= column2)
                {
                    cell.Value.Formula = null;
                }
            }
            _extentKnown = false;
        }

        /// <summary>
        /// Makes a function callable from the formulas of this sheet; a null one is ignored.
        /// </summary>
        public void AddCustomFunction(FunctionInfo function)
        {
            if (function != null)
            {
                CustomFunctions[function.Name] = function;
            }
        }

        /// <summary>
        /// Evaluates every formula cell and stores its result as the cell's value. A formula that
        /// fails gives an error text starting with "#" in its cell; the other cells go on.
        /// </summary>
        public void RecalculateAll()
        {
            lock (this)
            {
                _calcFunctions = SheetCalculation.CreateFunctions(CustomFunctions.Values);
                _pending = new HashSet<long>(_cells.Where(p => !string.IsNullOrEmpty(p.Value.Formula)).Select(p => p.Key));
                try
                {
                    foreach (long key in _pending.ToList())
                    {
                        Calculate(key);
                    }
                }
                finally
                {
                    _pending = null;
                    _calcFunctions = null;
                }
            }
        }

        private void Calculate(long key)
        {
            if (_pending.Remove(key))
            {
                CellData cell = _cells[key];
                cell.Value = SheetCalculation.Evaluate(this, cell.Formula, _calcFunctions);
            }
        }

        /// <summary>
        /// The value a formula reads from a cell; during RecalculateAll a formula cell not yet
        /// calculated is calculated first (a cell that is being calculated gives its old value).
        /// </summary>
        internal object ReadValue(int row, int column)
        {
            long key = Key(row, column);
            if (_pending != null && _pending.Contains(key))
            {
                Calculate(key);
            }
            return GetValue(row, column);
        }

        /// <summary>
        /// Parses a formula to evaluate later in this sheet; bad syntax throws.
        /// </summary>
        public FarPoint.CalcEngine.Expression ParseFormula(int row, int column, string formula)
        {
            return new FarPoint.CalcEngine.Expression(formula);
        }

        /// <summary>
        /// Evaluates a parsed formula as if it were in the cell, against this sheet's cells and
        /// functions; the cell itself is not changed.
        /// </summary>
        public object EvaluateExpression(int row, int column, FarPoint.CalcEngine.Expression expression)
        {
            lock (this)
            {
                return SheetCalculation.Evaluate(this, expression.Parsed, _calcFunctions ?? SheetCalculation.CreateFunctions(CustomFunctions.Values));
            }
        }
    }
}
