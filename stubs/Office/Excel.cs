// Stand-in for Excel's automation objects, which don't exist here: only the members that
// OfficeScanner calls. The application logs each change to its workbook and each selection.
using System.Collections;

namespace DalneRen.Stubs.Office;

/// <summary>Excel's Application: the open workbook and the log of what was done to it.</summary>
public sealed class ExcelApplication
{
    public List<string> Log { get; } = new();

    public ExcelWorkbook? ActiveWorkbook { get; set; }

    public void Goto(ExcelCell cell, bool scroll) => cell.Write("goto");
}

/// <summary>A workbook: its name and its sheets.</summary>
public sealed class ExcelWorkbook(string name, params Worksheet[] sheets)
{
    public string Name { get; } = name;

    public Worksheets Worksheets { get; } = new(sheets);
}

/// <summary>The sheets of a workbook, counted, enumerated and found by name.</summary>
public sealed class Worksheets(Worksheet[] sheets) : IEnumerable
{
    public int Count => sheets.Length;

    public Worksheet this[string name] => sheets.First(s => s.Name == name);

    public IEnumerator GetEnumerator() => sheets.GetEnumerator();
}

/// <summary>
/// A sheet whose values (rows of cells, null for an empty cell) start at row Row, column Column.
/// </summary>
public sealed class Worksheet
{
    private readonly List<string> _log;
    private readonly string?[][] _values;
    private readonly int _row, _col;

    public Worksheet(ExcelApplication app, string name, int row, int col, params string?[][] values)
    {
        (_log, Name, _row, _col, _values) = (app.Log, name, row, col, values);
        Cells = new ExcelCells(this);
    }

    public string Name { get; }

    public ExcelCells Cells { get; }

    /// <summary>Cells by address, as A1 or AB3.</summary>
    public ExcelCells Range => Cells;

    /// <summary>The block of values, or null for an empty sheet.</summary>
    public UsedRange? UsedRange
    {
        get
        {
            if (_values.Length == 0) return null;
            int cols = _values.Max(r => r.Length);
            if (_values.Length == 1 && cols == 1) return new UsedRange(_row, _col, _values[0][0]);
            var grid = Array.CreateInstance(typeof(object), [_values.Length, cols], [1, 1]);
            for (int r = 0; r < _values.Length; r++)
                for (int c = 0; c < _values[r].Length; c++)
                    grid.SetValue(_values[r][c], r + 1, c + 1);
            return new UsedRange(_row, _col, grid);
        }
    }

    public void Activate() => Write($"activate {Name}");

    internal string? Value(int row, int col) =>
        _values.ElementAtOrDefault(row - _row)?.ElementAtOrDefault(col - _col);

    internal void Write(string line) => _log.Add(line);
}

/// <summary>The used block of a sheet: its top-left cell and its values.</summary>
public sealed class UsedRange(int row, int column, object? value2)
{
    public int Row { get; } = row;

    public int Column { get; } = column;

    /// <summary>A 1-based object[,] for several cells, the bare value for one.</summary>
    public object? Value2 { get; } = value2;
}

/// <summary>The cells of a sheet, by row and column or by address.</summary>
public sealed class ExcelCells(Worksheet sheet)
{
    public ExcelCell this[int row, int col] => new(sheet, row, col);

    public ExcelCell this[string address]
    {
        get
        {
            int col = 0, i = 0;
            for (; char.IsLetter(address[i]); i++) col = col * 26 + char.ToUpperInvariant(address[i]) - 'A' + 1;
            return this[int.Parse(address[i..]), col];
        }
    }
}

/// <summary>One cell; it names itself as Sheet!R3C28.</summary>
public sealed class ExcelCell(Worksheet sheet, int row, int col)
{
    public CellInterior Interior => new(this);

    public void ClearComments() => Write("clear comments");

    public void AddComment(string text) => Write($"comment \"{text}\"");

    public override string ToString() => $"{sheet.Name}!R{row}C{col}";

    internal void Write(string what) => sheet.Write($"{what} {this} \"{sheet.Value(row, col)}\"");
}

/// <summary>A cell's fill.</summary>
public sealed class CellInterior(ExcelCell cell)
{
    public int Color { set => cell.Write($"shade {value:X6}"); }
}
