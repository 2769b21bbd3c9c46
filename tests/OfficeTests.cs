using DalneRen.Core;
using DalneRen.Stubs.Office;
using Xunit;

namespace DalneRen.Core.Tests;

/// <summary>The Office scans and JumpTo, with stand-in applications and a stand-in scan server.</summary>
public sealed class OfficeTests : IClassFixture<StubServer>
{
    private readonly StubServer _server;

    public OfficeTests(StubServer server) => _server = server;

    /// <summary>
    /// Fresh settings and a fresh client for each scanner. highlight turns the marking of matches
    /// on or off, and the caller disposes the scanner.
    /// </summary>
    private OfficeScanner Attach(object app, bool highlight = true)
    {
        var settings = _server.Settings();
        settings.HighlightMatches = highlight;
        var scanner = new OfficeScanner(settings, new MetisApiClient(settings));
        scanner.AttachExisting(app);
        return scanner;
    }

    [Fact]
    public void ScanWordHighlightsFlaggedParagraphsAndJumps()
    {
        var app = new WordApplication();
        // The blank paragraph is not counted, so the third and fifth entries are reported as
        // Paragraphs 2 and 4. The counted text is 11+24+9+18 = 62 chars.
        app.ActiveDocument = new WordDocument(app, "notes.docx",
            ["Hello there", "", "Well damn, what the HELL", "Fine text", "crap and more crap"]);
        using var scanner = Attach(app);

        var report = scanner.ScanWord();
        scanner.JumpTo(report.Items[0]);

        Assert.Equal(["Paragraph 2", "Paragraph 4"], report.Items.Select(i => i.Location));
        // Words keep the document's case and are joined by ", ". The repeated "crap" is listed
        // once.
        Assert.Equal(["damn, HELL", "crap"], report.Items.Select(i => i.Words));
        Assert.Equal("Well damn, what the HELL", report.Items[0].Snippet);
        Assert.Contains("Document            : notes.docx", report.Summary);
        Assert.Contains("Paragraphs scanned  : 4  (62 chars)", report.Summary);
        Assert.Contains("Flagged             : 2", report.Summary);
        Assert.Contains("Matched words are highlighted in yellow.", report.Summary);
        // Offsets count the '\r' that ends each paragraph. "Hello there\r" plus the blank "\r" is
        // 13, so "damn" is 13+5 = 18..22 and "HELL" is 13+20 = 33..37. The jump selects the
        // paragraph 13..37 without its '\r'.
        Assert.Equal([
            "highlight 7 18..22 \"damn\"", "highlight 7 33..37 \"HELL\"",
            "highlight 7 48..52 \"crap\"", "highlight 7 62..66 \"crap\"",
            "select 13..37 \"Well damn, what the HELL\"",
        ], app.Log);
    }

    [Fact]
    public void ScanExcelShadesAndCommentsCellsPastColumnZ()
    {
        var app = new ExcelApplication();
        // Sheet1 is a single cell, which gives the bare-value UsedRange. Sheet2 starts at row 2,
        // column 27. The null cell is skipped: 8+2+5+7 = 22 chars in 4 cells.
        app.ActiveWorkbook = new ExcelWorkbook("book.xlsx",
            new Worksheet(app, "Sheet1", 1, 1, ["all fine"]),
            new Worksheet(app, "Sheet2", 2, 27, ["ok", null], ["clean", "damn it"]));
        using var scanner = Attach(app);

        var report = scanner.ScanExcel();
        var item = Assert.Single(report.Items);
        scanner.JumpTo(item);

        // "damn it" sits at row 2+1 = 3, column 27+1 = 28, which is AB (1*26+2). The stub logs the
        // same cell as R3C28.
        Assert.Equal("Sheet2!AB3", item.Location);
        Assert.Equal("damn", item.Words);
        Assert.Contains("Scope               : All worksheets (2)", report.Summary);
        Assert.Contains("Text cells scanned  : 4  (22 chars)", report.Summary);
        // The shade, clear and comment entries come from the scan. Activate and goto come from
        // JumpTo.
        Assert.Equal([
            "shade CEC7FF Sheet2!R3C28 \"damn it\"", "clear comments Sheet2!R3C28 \"damn it\"",
            "comment \"DalneRen: damn\" Sheet2!R3C28 \"damn it\"", "activate Sheet2", "goto Sheet2!R3C28 \"damn it\"",
        ], app.Log);
    }

    [Fact]
    public void ScanPowerPointFindsGroupAndTableTextAndMarksIt()
    {
        var app = new PowerPointApplication();
        // Slide 2 holds a group with a nested group and a 2x2 table. Text inside both must be
        // reached, and the empty cell is not counted: 7+11+7+1+10+1 = 37 chars in 6 shapes.
        app.ActivePresentation = new Presentation("deck.pptx",
            new Slide(1, new Shape(app, "Welcome")),
            new Slide(2,
                new Shape(new Shape(app, "clean words"), new Shape(new Shape(app, "oh crap"))),
                new Shape(new[,] { { new Shape(app, "a"), new Shape(app, "damn table") }, { new Shape(app, ""), new Shape(app, "x") } })));
        using var scanner = Attach(app);

        var report = scanner.ScanPowerPoint();
        scanner.JumpTo(report.Items[0]);

        Assert.Equal(["Slide 2", "Slide 2"], report.Items.Select(i => i.Location));
        Assert.Equal(["crap", "damn"], report.Items.Select(i => i.Words));
        Assert.Contains("Text shapes scanned : 6  (37 chars)", report.Summary);
        // Only the matched characters are coloured and made bold, and -1 is Office's true. The
        // jump goes to slide 2 and selects the shape holding the first match.
        Assert.Equal([
            "color 0000C0 \"crap\"", "bold -1 \"crap\"", "color 0000C0 \"damn\"", "bold -1 \"damn\"",
            "goto slide 2", "select \"oh crap\"",
        ], app.Log);
    }

    [Fact]
    public void HighlightOffMarksNothingAndAnEmptyDocumentIsNotScanned()
    {
        var app = new WordApplication();
        app.ActiveDocument = new WordDocument(app, "a.docx", ["oh hell"]);
        // With marking off, the match is still reported, the summary ends at the Flagged line, and
        // nothing is logged.
        using (var scanner = Attach(app, highlight: false))
        {
            var report = scanner.ScanWord();
            Assert.Single(report.Items);
            Assert.EndsWith("Flagged             : 1" + Environment.NewLine, report.Summary);
            Assert.Empty(app.Log);
        }

        // Paragraphs that are empty or only spaces count as no text, so this second scan stops at
        // the nothing-to-scan summary.
        app.ActiveDocument = new WordDocument(app, "b.docx", ["", " "]);
        using (var scanner = Attach(app))
            Assert.Equal("Nothing to scan - the document has no text.", scanner.ScanWord().Summary);
    }
}
