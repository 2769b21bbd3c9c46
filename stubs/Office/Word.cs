// Stand-in for Word's automation objects, which don't exist here: only the members that
// OfficeScanner calls. The application logs each change to its document and each selection.
namespace DalneRen.Stubs.Office;

/// <summary>Word's Application: the open document and the log of what was done to it.</summary>
public sealed class WordApplication
{
    public List<string> Log { get; } = new();

    public WordDocument? ActiveDocument { get; set; }

    public void Activate() { }
}

/// <summary>A document whose text is its paragraphs, each ended by '\r' as Word gives it.</summary>
public sealed class WordDocument
{
    private readonly List<string> _log;

    public WordDocument(WordApplication app, string name, IEnumerable<string> paragraphs)
    {
        _log = app.Log;
        Name = name;
        Text = string.Concat(paragraphs.Select(p => p + "\r"));
    }

    public string Name { get; }

    internal string Text { get; }

    public WordRange Content => Range(0, Text.Length);

    public WordRange Range(int start, int end) => new(this, start, end);

    internal void Write(string line) => _log.Add(line);
}

/// <summary>The characters from Start up to End of a document.</summary>
public sealed class WordRange
{
    private readonly WordDocument _doc;
    private readonly int _start, _end;

    internal WordRange(WordDocument doc, int start, int end) => (_doc, _start, _end) = (doc, start, end);

    public string Text => _doc.Text[_start.._end];

    public int HighlightColorIndex
    {
        set => _doc.Write($"highlight {value} {_start}..{_end} \"{Text}\"");
    }

    public void Select() => _doc.Write($"select {_start}..{_end} \"{Text}\"");
}
