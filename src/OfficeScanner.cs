/*
 * Finds flagged words in the document open in a running Word, Excel or PowerPoint instance and, if
 * HighlightMatches is set, marks them in place. Each Scan method gets or reuses the application
 * object and collects the non-blank text pieces (paragraphs, text cells or text shapes) together
 * with where each came from. It then passes the list through BatchScanner.ScanItems and turns
 * every piece with matches into a FlaggedItem whose Tag records its location. The Tag's layout
 * differs per application, and JumpTo reads it according to _kind, so it expects items from the
 * most recent scan. Dispose releases the COM references kept for PowerPoint items and also
 * disposes the client given to the constructor.
 */
using System;
using System.Collections.Generic;

namespace DalneRen.Core;

/// <summary>
/// Scans the documents open inside Word / Excel / PowerPoint, attaching to
/// the running instance.
/// </summary>
public sealed class OfficeScanner : IDisposable
{
    private readonly MetisSettings _settings;
    private readonly MetisApiClient _client;
    /// <summary>
    /// Application object used by every scan and by JumpTo; it is either looked up by a Scan method
    /// or supplied through AttachExisting.
    /// </summary>
    private object? _app;
    /// <summary>
    /// True only when a Scan method looked the application up itself. Only then is it released on
    /// Dispose, or swapped out when a scan of another kind runs.
    /// </summary>
    private bool _ownsApp;
    // The kind of application that was looked up, so a Scan of another kind looks up its own.
    private string _appKind = "";
    private bool _disposed;
    /// <summary>
    /// Flagged PowerPoint shapes whose references are kept alive so their FlaggedItem tags can
    /// still be selected by JumpTo; they are released on Dispose.
    /// </summary>
    private readonly List<object> _comRefs = new();
    /// <summary>
    /// Kind of the last scan ("word", "excel" or "ppt"), which tells JumpTo how to cast
    /// FlaggedItem.Tag. Unlike _appKind, it is set on every scan, even with an attached
    /// application.
    /// </summary>
    private string _kind = "";

    public void Dispose()
    {
        // The guard makes repeated Dispose calls harmless, so references are not released twice.
        if (_disposed) return;
        _disposed = true;
        foreach (var shape in _comRefs) ComHelper.Release(shape);
        _comRefs.Clear();
        if (_ownsApp) ComHelper.Release(_app);
        _app = null;
        // The client is disposed here even though it was passed in, so it must not be reused after
        // this scanner is disposed.
        _client?.Dispose();
        // Collects, runs pending finalizers, then collects again, so that objects freed during
        // finalization are reclaimed as well.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }

    public OfficeScanner(MetisSettings settings, MetisApiClient client)
    {
        _settings = settings;
        _client = client;
    }

    private static string Header => "DalneRen Profanity Scanner - © Pridafen - www.pridafen.com";

    public void AttachExisting(object app)
    {
        // The attached application is never released or replaced by this class, whichever Scan
        // method is called, because the swap condition requires _ownsApp.
        _app = app;
        _ownsApp = false;
    }

    // ---------------------------------------------------------------
    // Word — every paragraph, matches highlighted yellow
    // ---------------------------------------------------------------

    public OfficeScanReport ScanWord()
    {
        _client.ScanContext = "word";
        _kind = "word";
        // Looks the application up again when none is held, or when the held one was looked up for
        // another kind. If the lookup fails, the exception leaves _app null.
        if (_app == null || (_ownsApp && _appKind != "word"))
        {
            ComHelper.Release(_app);
            _app = null;
            _app = ComHelper.GetActive("Word.Application")
                ?? throw new InvalidOperationException("Word is not running. Open your document in Word first.");
            _ownsApp = true;
            _appKind = "word";
        }
        dynamic app = _app;
        dynamic doc = app.ActiveDocument ?? throw new InvalidOperationException("No document is open in Word.");
        string text = (string)doc.Content.Text;

        var items = new List<string>();
        var positions = new List<int>();
        // Running offset into the document text. Each piece advances it by its length plus one for
        // the '\r' that Split removed. For "Hi\rThere\r" the pieces start at 0 and 3, and the
        // trailing empty piece at 9 is skipped.
        int pos = 0;
        foreach (var piece in text.Split('\r'))
        {
            // Both replacements swap one character for another, so the piece keeps its length and
            // the stored offsets still line up with document ranges.
            string clean = piece.Replace((char)7, ' ').Replace((char)11, '\n');
            if (clean.Trim().Length > 0)
            {
                items.Add(clean);
                positions.Add(pos);
            }
            pos += piece.Length + 1;
        }

        var report = new OfficeScanReport();
        if (items.Count == 0)
        {
            report.Summary = "Nothing to scan - the document has no text.";
            ComHelper.Release(doc);
            return report;
        }

        var result = BatchScanner.ScanItems(items, _client, _settings);
        for (int i = 0; i < items.Count; i++)
        {
            // An empty match string means the paragraph had no matches. Such paragraphs get no
            // FlaggedItem, so report.Items can have fewer entries than items.
            if (result.MatchesPerItem[i].Length == 0) continue;
            if (_settings.HighlightMatches)
                HighlightWordRange(doc, positions[i], items[i], result.MatchesPerItem[i]);
            report.Items.Add(new FlaggedItem
            {
                Location = $"Paragraph {i + 1}",
                Words = result.MatchesPerItem[i],
                Snippet = BatchScanner.Snippet(items[i], 60),
                Tag = new[] { positions[i], positions[i] + items[i].Length },
            });
        }

        report.Summary = BuildSummary(
            (string)doc.Name, "Whole document",
            $"Paragraphs scanned  : {items.Count}  ({result.TotalChars} chars)",
            result, report.Items.Count,
            _settings.HighlightMatches ? "Matched words are highlighted in yellow." : "");
        // The document is released after the summary has read its name.
        ComHelper.Release(doc);
        return report;
    }

    /// <summary>Highlight every occurrence of the matched words inside one paragraph (start offset).</summary>
    private void HighlightWordRange(dynamic doc, int start, string text, string matchList)
    {
        foreach (var word in matchList.Split(", "))
        {
            if (word.Length == 0) continue;
            int at = text.IndexOf(word, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                try
                {
                    // A failure on one range is swallowed, so the other occurrences are still
                    // highlighted.
                    dynamic r = doc.Range(start + at, start + at + word.Length);
                    r.HighlightColorIndex = 7;
                }
                catch { }
                // The search resumes after the whole word, so overlapping occurrences are not
                // marked twice.
                at = text.IndexOf(word, at + word.Length, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    // ---------------------------------------------------------------
    // Excel — every text cell of an open workbook
    // ---------------------------------------------------------------

    public OfficeScanReport ScanExcel()
    {
        _client.ScanContext = "excel";
        _kind = "excel";
        if (_app == null || (_ownsApp && _appKind != "excel"))
        {
            ComHelper.Release(_app);
            _app = null;
            _app = ComHelper.GetActive("Excel.Application")
                ?? throw new InvalidOperationException("Excel is not running. Open your workbook in Excel first.");
            _ownsApp = true;
            _appKind = "excel";
        }
        dynamic app = _app;
        dynamic book = app.ActiveWorkbook ?? throw new InvalidOperationException("No workbook is open in Excel.");

        var items = new List<string>();
        var places = new List<(string Sheet, int Row, int Col)>();
        // The count is read up front for the summary's scope line.
        int sheets = (int)book.Worksheets.Count;
        foreach (dynamic sheet in book.Worksheets)
        {
            dynamic? used = null;
            try
            {
                used = sheet.UsedRange;
                if (used == null) continue;
                string sheetName = (string)sheet.Name;
                // UsedRange may start below row 1 or right of column 1. Its origin turns grid
                // indexes into sheet coordinates: a range starting at B3 maps grid[1,1] to row 3,
                // column 2, and grid[2,3] to row 4, column 4.
                int firstRow = (int)used.Row, firstCol = (int)used.Column;
                object raw = used.Value2;
                // Value2 gives a two-dimensional array for a multi-cell range and a single value
                // for one cell, so both forms are handled. Cells holding numbers or other
                // non-string values are skipped.
                if (raw is object[,] grid)
                {
                    for (int r = grid.GetLowerBound(0); r <= grid.GetUpperBound(0); r++)
                        for (int c = grid.GetLowerBound(1); c <= grid.GetUpperBound(1); c++)
                            if (grid[r, c] is string t && t.Trim().Length > 0)
                            {
                                items.Add(BatchScanner.NormalizeNewlines(t));
                                places.Add((sheetName, firstRow + r - grid.GetLowerBound(0), firstCol + c - grid.GetLowerBound(1)));
                            }
                }
                else if (raw is string single && single.Trim().Length > 0)
                {
                    items.Add(BatchScanner.NormalizeNewlines(single));
                    places.Add((sheetName, firstRow, firstCol));
                }
            }
            finally
            {
                // Runs in finally so each sheet's references are released even when reading it
                // throws or the loop continues early.
                ComHelper.Release(used);
                ComHelper.Release(sheet);
            }
        }

        var report = new OfficeScanReport();
        if (items.Count == 0)
        {
            report.Summary = "Nothing to scan - no text cells found in the workbook.";
            ComHelper.Release(book);
            return report;
        }

        var result = BatchScanner.ScanItems(items, _client, _settings);
        for (int i = 0; i < items.Count; i++)
        {
            if (result.MatchesPerItem[i].Length == 0) continue;
            var place = places[i];
            string coord = $"{ColName(place.Col)}{place.Row}";
            if (_settings.HighlightMatches)
            {
                try
                {
                    // The sheet is fetched again by name because the earlier sheet reference was
                    // already released.
                    dynamic cell = book.Worksheets[place.Sheet].Cells[place.Row, place.Col];
                    cell.Interior.Color = ComHelper.Rgb(255, 199, 206);
                    // The comment step has its own catch, so a failure there keeps the shading
                    // that was already applied.
                    try
                    {
                        cell.ClearComments();
                        cell.AddComment("DalneRen: " + result.MatchesPerItem[i]);
                    }
                    catch { }
                }
                catch { }
            }
            report.Items.Add(new FlaggedItem
            {
                Location = $"{place.Sheet}!{coord}",
                Words = result.MatchesPerItem[i],
                Snippet = BatchScanner.Snippet(items[i], 60),
                Tag = new[] { place.Sheet, coord },
            });
        }

        report.Summary = BuildSummary(
            (string)book.Name, $"All worksheets ({sheets})",
            $"Text cells scanned  : {items.Count}  ({result.TotalChars} chars)",
            result, report.Items.Count,
            _settings.HighlightMatches ? "Flagged cells are shaded red with a comment listing the words." : "");
        ComHelper.Release(book);
        return report;
    }

    /// <summary>
    /// Converts a 1-based column number to letters in bijective base 26. The decrement before each
    /// digit means there is no zero letter. For 28: 27 % 26 gives 'B', then 27 / 26 = 1, and the
    /// next step gives 'A', so the result is "AB". For 26 the result is "Z", and 0 or less gives
    /// "".
    /// </summary>
    private static string ColName(int col)
    {
        var sb = new System.Text.StringBuilder();
        for (; col > 0; col /= 26)
        {
            col--;
            sb.Insert(0, (char)('A' + col % 26));
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------
    // PowerPoint — every slide, groups included
    // ---------------------------------------------------------------

    public OfficeScanReport ScanPowerPoint()
    {
        _client.ScanContext = "powerpoint";
        _kind = "ppt";
        if (_app == null || (_ownsApp && _appKind != "ppt"))
        {
            ComHelper.Release(_app);
            _app = null;
            _app = ComHelper.GetActive("PowerPoint.Application")
                ?? throw new InvalidOperationException("PowerPoint is not running. Open your presentation first.");
            _ownsApp = true;
            _appKind = "ppt";
        }
        dynamic app = _app;
        dynamic pres = app.ActivePresentation ?? throw new InvalidOperationException("No presentation is open in PowerPoint.");

        var items = new List<string>();
        var shapes = new List<(int Slide, object Shape)>();
        int slides = (int)pres.Slides.Count;
        foreach (dynamic slide in pres.Slides)
        {
            int slideNo = (int)slide.SlideIndex;
            foreach (dynamic shape in slide.Shapes)
                CollectShape(shape, slideNo, items, shapes);
        }

        var report = new OfficeScanReport();
        if (items.Count == 0)
        {
            report.Summary = "Nothing to scan - no text found in the presentation.";
            ComHelper.Release(pres);
            return report;
        }

        var result = BatchScanner.ScanItems(items, _client, _settings);
        for (int i = 0; i < items.Count; i++)
        {
            if (result.MatchesPerItem[i].Length == 0) continue;
            var (slideNo, shape) = shapes[i];
            if (_settings.HighlightMatches)
                MarkPptShape(shape, items[i], result.MatchesPerItem[i]);
            // Flagged shapes stay referenced because their Tag carries the live shape for JumpTo
            // to select.
            _comRefs.Add(shape);
            report.Items.Add(new FlaggedItem
            {
                Location = $"Slide {slideNo}",
                Words = result.MatchesPerItem[i],
                Snippet = BatchScanner.Snippet(items[i], 60),
                Tag = new object[] { slideNo, shape },
            });
        }
        // Shapes that were collected but not flagged are released right away.
        foreach (var (_, shape) in shapes)
            if (!_comRefs.Contains(shape)) ComHelper.Release(shape);

        report.Summary = BuildSummary(
            (string)pres.Name, $"All slides ({slides})",
            $"Text shapes scanned : {items.Count}  ({result.TotalChars} chars)",
            result, report.Items.Count,
            _settings.HighlightMatches ? "Matched words are shown bold red on the slides." : "");
        ComHelper.Release(pres);
        return report;
    }

    /// <summary>
    /// Walks a shape recursively. Groups recurse into their items, and tables contribute each
    /// cell's shape in 1-based row and column order. Any other shape goes to AddTextFrame. An
    /// exception skips the rest of that shape only.
    /// </summary>
    private static void CollectShape(dynamic shape, int slideNo, List<string> items, List<(int Slide, object Shape)> shapes)
    {
        try
        {
            if ((int)shape.Type == 6 /* msoGroup */)
            {
                foreach (dynamic child in shape.GroupItems)
                    CollectShape(child, slideNo, items, shapes);
                return;
            }
            // These properties report true as -1, which is why the checks compare with -1 rather
            // than 1.
            if ((int)shape.HasTable == -1)
            {
                dynamic table = shape.Table;
                for (int row = 1; row <= (int)table.Rows.Count; row++)
                    for (int col = 1; col <= (int)table.Columns.Count; col++)
                        AddTextFrame(table.Cell(row, col).Shape, slideNo, items, shapes);
                return;
            }
            AddTextFrame(shape, slideNo, items, shapes);
        }
        catch { }
    }

    private static void AddTextFrame(dynamic shape, int slideNo, List<string> items, List<(int Slide, object Shape)> shapes)
    {
        try
        {
            // Shapes without a text frame, or whose frame holds no text, are skipped.
            if ((int)shape.HasTextFrame != -1) return;
            if ((int)shape.TextFrame.HasText != -1) return;
            string text = BatchScanner.NormalizeNewlines((string)shape.TextFrame.TextRange.Text);
            if (text.Trim().Length == 0) return;
            items.Add(text);
            shapes.Add((slideNo, shape));
        }
        catch { }
    }

    /// <summary>
    /// Searches the text range's own text rather than the normalized copy, so offsets are in the
    /// range's coordinates. Characters is 1-based, hence at + 1. A match at offset 4 of length 3
    /// colours characters 5 to 7.
    /// </summary>
    private static void MarkPptShape(dynamic shape, string text, string matchList)
    {
        try
        {
            dynamic range = shape.TextFrame.TextRange;
            string full = (string)range.Text;
            foreach (var word in matchList.Split(", "))
            {
                if (word.Length == 0) continue;
                int at = full.IndexOf(word, StringComparison.OrdinalIgnoreCase);
                while (at >= 0)
                {
                    try
                    {
                        dynamic part = range.Characters(at + 1, word.Length);
                        part.Font.Color.RGB = ComHelper.Rgb(192, 0, 0);
                        part.Font.Bold = -1;
                    }
                    catch { }
                    at = full.IndexOf(word, at + word.Length, StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        catch { }
    }

    // ---------------------------------------------------------------
    // Jump-to-occurrence
    // ---------------------------------------------------------------

    public void JumpTo(FlaggedItem item)
    {
        dynamic app = _app;
        // Nothing happens when no application is held or the item has no Tag. Casting errors from
        // a Tag of another kind fall into the catch below.
        if (app == null || item?.Tag == null) return;
        try
        {
            switch (_kind)
            {
                case "word":
                    int[] range = (int[])item.Tag;
                    // Word is activated before selecting so that the selection is shown in the
                    // front window.
                    app.Activate();
                    dynamic doc = app.ActiveDocument;
                    dynamic r = doc.Range(range[0], range[1]);
                    r.Select();
                    break;
                case "excel":
                    string[] cell = (string[])item.Tag;
                    dynamic wb = app.ActiveWorkbook;
                    dynamic sheet = wb.Worksheets[cell[0]];
                    sheet.Activate();
                    // The sheet is activated before Goto so the address is resolved on the right
                    // sheet.
                    app.Goto(sheet.Range[cell[1]], false);
                    break;
                case "ppt":
                    object[] sel = (object[])item.Tag;
                    dynamic win = app.ActiveWindow;
                    win.View.GotoSlide((int)sel[0]);
                    // Selecting the shape is tried separately, so the slide stays shown even if
                    // the shape can no longer be selected.
                    try { ((dynamic)sel[1]).Select(); } catch { }
                    break;
            }
        }
        catch { }
    }

    /// <summary>
    /// Lays out the report header, document name, scope, count line, API calls and flagged count.
    /// The footer is appended only when at least one item was flagged and a footer text was given.
    /// </summary>
    private static string BuildSummary(string name, string scope, string countLine,
        BatchResult result, int flagged, string footer)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Header);
        sb.AppendLine($"Document            : {name}");
        sb.AppendLine($"Scope               : {scope}");
        sb.AppendLine(countLine);
        sb.AppendLine($"API calls (credits) : {result.ApiCalls}");
        sb.AppendLine($"Flagged             : {flagged}");
        if (flagged > 0 && footer.Length > 0)
        {
            sb.AppendLine();
            sb.AppendLine(footer);
        }
        return sb.ToString();
    }
}
