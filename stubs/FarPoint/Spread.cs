// Stand-in for the spreadsheet control (FarPoint.Win.Spread and FarPoint.Win.Spread.Model): a plain
// in-memory grid of cells, each with value, formula, tag and style, and a calc engine that
// evaluates cell formulas with the same parser as the platform formula engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using FarPoint.Win.Spread.Model;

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
        /// Reads the sheets that SpreadSerializer.SaveXml wrote.
        /// </summary>
        public void Open(Stream stream)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Loads the formulas and calculates them, sheet by sheet.
        /// </summary>
        public void LoadFormulas(bool recalculate)
        {
            throw new NotImplementedException();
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

        public void AddCustomFunction(FarPoint.CalcEngine.FunctionInfo function)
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
            get { throw new NotImplementedException(); }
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
            throw new NotImplementedException();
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
    /// Writes a workbook as XML that FpSpread.Open reads back.
    /// </summary>
    public static class SpreadSerializer
    {
        public static void SaveXml(FpSpread spread, Stream stream, bool dataOnly)
        {
            throw new NotImplementedException();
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
    }

    /// <summary>
    /// The cells of a sheet. With AutoCalculation off, setting a formula only stores it;
    /// RecalculateAll evaluates every formula and keeps the plain values of the other cells.
    /// </summary>
    [Serializable]
    public class DefaultSheetDataModel
    {
        public DefaultSheetDataModel()
        {
            throw new NotImplementedException();
        }

        public DefaultSheetDataModel(int rowCount, int columnCount)
        {
            throw new NotImplementedException();
        }

        public bool AutoCalculation { get; set; }

        public int RowCount { get { throw new NotImplementedException(); } }

        public int ColumnCount { get { throw new NotImplementedException(); } }

        public int NonEmptyRowCount { get { throw new NotImplementedException(); } }

        public int NonEmptyColumnCount { get { throw new NotImplementedException(); } }

        public object GetValue(int row, int column)
        {
            throw new NotImplementedException();
        }

        public void SetValue(int row, int column, object value)
        {
            throw new NotImplementedException();
        }

        public string GetFormula(int row, int column)
        {
            throw new NotImplementedException();
        }

        public void SetFormula(int row, int column, string formula)
        {
            throw new NotImplementedException();
        }

        public object GetTag(int row, int column)
        {
            throw new NotImplementedException();
        }

        public void SetTag(int row, int column, object tag)
        {
            throw new NotImplementedException();
        }

        public CellStyle GetStyle(int row, int column)
        {
            throw new NotImplementedException();
        }

        public float GetColumnWidth(int column)
        {
            throw new NotImplementedException();
        }

        public void SetColumnWidth(int column, float width)
        {
            throw new NotImplementedException();
        }

        public float GetRowHeight(int row)
        {
            throw new NotImplementedException();
        }

        public void SetRowHeight(int row, float height)
        {
            throw new NotImplementedException();
        }

        public void AddRow(int row)
        {
            throw new NotImplementedException();
        }

        public void AddCustomFunction(FarPoint.CalcEngine.FunctionInfo function)
        {
            throw new NotImplementedException();
        }

        public void RecalculateAll()
        {
            throw new NotImplementedException();
        }

        public FarPoint.CalcEngine.Expression ParseFormula(int row, int column, string formula)
        {
            throw new NotImplementedException();
        }

        public object EvaluateExpression(int row, int column, FarPoint.CalcEngine.Expression expression)
        {
            throw new NotImplementedException();
        }
    }
}
