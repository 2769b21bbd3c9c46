// Stand-in for PowerPoint's automation objects, which don't exist here: only the members that
// OfficeScanner calls. The application logs each change to its presentation, each selection and
// each slide change.
namespace DalneRen.Stubs.Office;

/// <summary>PowerPoint's Application: the open presentation and the log of what was done to it.</summary>
public sealed class PowerPointApplication
{
    public PowerPointApplication() => ActiveWindow = new(Log);

    public List<string> Log { get; } = new();

    public Presentation? ActivePresentation { get; set; }

    public DocumentWindow ActiveWindow { get; }
}

/// <summary>The window showing the presentation.</summary>
public sealed class DocumentWindow(List<string> log)
{
    public SlideView View { get; } = new(log);
}

/// <summary>The window's view, which moves between slides.</summary>
public sealed class SlideView(List<string> log)
{
    public void GotoSlide(int index) => log.Add($"goto slide {index}");
}

/// <summary>A presentation: its name and its slides.</summary>
public sealed class Presentation(string name, params Slide[] slides)
{
    public string Name { get; } = name;

    public List<Slide> Slides { get; } = slides.ToList();
}

/// <summary>A slide: its 1-based index and its shapes.</summary>
public sealed class Slide(int slideIndex, params Shape[] shapes)
{
    public int SlideIndex { get; } = slideIndex;

    public List<Shape> Shapes { get; } = shapes.ToList();
}

/// <summary>A text box, a group of shapes or a table; Office's true is -1.</summary>
public sealed class Shape
{
    private readonly List<string>? _log;

    /// <summary>A text box.</summary>
    public Shape(PowerPointApplication app, string text)
    {
        _log = app.Log;
        Type = 17;
        HasTextFrame = -1;
        TextFrame = new TextFrame(new TextRange(_log, text));
    }

    /// <summary>A group of shapes.</summary>
    public Shape(params Shape[] groupItems) => (Type, GroupItems) = (6, groupItems.ToList());

    /// <summary>A table whose cells are text boxes.</summary>
    public Shape(Shape[,] cells) => (Type, HasTable, Table) = (19, -1, new Table(cells));

    public int Type { get; }

    public List<Shape> GroupItems { get; } = new();

    public int HasTable { get; }

    public Table? Table { get; }

    public int HasTextFrame { get; }

    public TextFrame? TextFrame { get; }

    public void Select() => _log?.Add($"select \"{TextFrame?.TextRange.Text}\"");
}

/// <summary>A table of cells, each holding a shape.</summary>
public sealed class Table(Shape[,] cells)
{
    public Dimension Rows => new(cells.GetLength(0));

    public Dimension Columns => new(cells.GetLength(1));

    public TableCell Cell(int row, int column) => new(cells[row - 1, column - 1]);
}

/// <summary>A table's rows or columns, of which only the count is read.</summary>
public sealed class Dimension(int count)
{
    public int Count { get; } = count;
}

/// <summary>One cell of a table.</summary>
public sealed class TableCell(Shape shape)
{
    public Shape Shape { get; } = shape;
}

/// <summary>A shape's text frame.</summary>
public sealed class TextFrame(TextRange textRange)
{
    public int HasText => TextRange.Text.Length > 0 ? -1 : 0;

    public TextRange TextRange { get; } = textRange;
}

/// <summary>A run of text; Characters is 1-based, as in PowerPoint.</summary>
public sealed class TextRange(List<string> log, string text)
{
    public string Text { get; } = text;

    public Font Font => new(log, Text);

    public TextRange Characters(int start, int length) => new(log, Text.Substring(start - 1, length));
}

/// <summary>The font of a run of text; setting its colour or weight is logged.</summary>
public sealed class Font(List<string> log, string text)
{
    public FontColor Color => new(log, text);

    public int Bold { set => log.Add($"bold {value} \"{text}\""); }
}

/// <summary>A font colour.</summary>
public sealed class FontColor(List<string> log, string text)
{
    public int RGB { set => log.Add($"color {value:X6} \"{text}\""); }
}
