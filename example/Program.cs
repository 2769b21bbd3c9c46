// The library's caller in a few lines: saves the settings, scans a text or a file, and scans a
// file opened in a stand-in Office application (stubs/Office).
using DalneRen.Core;
using DalneRen.Stubs.Office;

// Run's result becomes the exit code. A MetisApiException or InvalidOperationException prints only
// its message to stderr and exits with 1. Any other exception is not caught here.
try
{
    return Run(args);
}
catch (Exception e) when (e is MetisApiException or InvalidOperationException)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

static int Run(string[] args)
{
    var settings = MetisSettings.Load();
    // With no arguments the switch gets "", which matches no case and falls to the usage line with
    // exit code 2.
    switch (args.Length > 0 ? args[0] : "")
    {
        // Each case's when guard checks the argument count, so a known command with the wrong
        // count also ends at the usage line.
        case "settings" when args.Length == 3:
            settings.ApiBase = args[1];
            settings.ApiKey = args[2];
            settings.Save();
            // Prints the path that Save wrote to, so the user can see where the settings file
            // sits.
            Console.WriteLine(MetisSettings.SettingsPath);
            return 0;
        case "text" when args.Length == 2:
        {
            // The braces give this case its own scope, so the next case can declare client and res
            // again. The client is disposed when the block ends.
            using var client = new MetisApiClient(settings);
            var res = client.ScanText(args[1]);
            Console.WriteLine($"Decision: {res.Decision}");
            foreach (var d in res.Details)
                Console.WriteLine($"  {d.Term}: \"{d.MatchedText}\" at {d.StartIndex}..{d.EndIndex}");
            Console.WriteLine($"Cleaned text: {res.CleanedText}");
            return 0;
        }
        case "file" when args.Length is 2 or 3:
        {
            using var client = new MetisApiClient(settings);
            // A third argument asks for a cleaned copy only when it is exactly "clean"; any other
            // third word scans without cleaning.
            var res = client.ScanFile(args[1], args.Length == 3 && args[2] == "clean");
            Console.WriteLine($"Matches: {string.Join(", ", res.Report.Matches)}");
            Console.WriteLine($"Cleaned text: {res.CleanedText}");
            return 0;
        }
        case "word" or "excel" or "powerpoint" when args.Length == 2:
            ScanOffice(args[0], args[1], settings);
            return 0;
        default:
            Console.Error.WriteLine("usage: settings API_BASE API_KEY | text TEXT | file PATH [clean] | word PATH | excel PATH | powerpoint PATH");
            return 2;
    }
}

// word: a paragraph a line; excel: one sheet, a row a line, cells split by tabs; powerpoint: a
// slide a line, text boxes split by tabs.
static void ScanOffice(string kind, string path, MetisSettings settings)
{
    // Each line of the file becomes one paragraph, one row or one slide, as the comment above
    // ScanOffice lays out.
    var lines = File.ReadAllLines(path);
    string name = Path.GetFileName(path);
    // The scanner gets a client of its own and is disposed when ScanOffice returns.
    using var scanner = new OfficeScanner(settings, new MetisApiClient(settings));
    OfficeScanReport report;
    List<string> log;
    if (kind == "word")
    {
        var app = new WordApplication();
        app.ActiveDocument = new WordDocument(app, name, lines);
        scanner.AttachExisting(app);
        (report, log) = (scanner.ScanWord(), app.Log);
    }
    else if (kind == "excel")
    {
        var app = new ExcelApplication();
        app.ActiveWorkbook = new ExcelWorkbook(name,
            new Worksheet(app, "Sheet1", 1, 1, lines.Select(l => l.Split('\t')).ToArray()));
        scanner.AttachExisting(app);
        (report, log) = (scanner.ScanExcel(), app.Log);
    }
    else
    {
        var app = new PowerPointApplication();
        // Slide numbers are 1-based, so line i becomes slide i+1. Each tab-separated piece becomes
        // one text box.
        app.ActivePresentation = new Presentation(name, lines.Select((l, i) =>
            new Slide(i + 1, l.Split('\t').Select(t => new Shape(app, t)).ToArray())).ToArray());
        scanner.AttachExisting(app);
        (report, log) = (scanner.ScanPowerPoint(), app.Log);
    }

    Console.Write(report.Summary);
    foreach (var item in report.Items)
        Console.WriteLine($"  {item.Location}: {item.Words}  \"{item.Snippet}\"");
    // Jumps only when something was flagged, and only to the first item. The application's last
    // log entries are then that jump.
    if (report.Items.Count > 0) scanner.JumpTo(report.Items[0]);
    // The log is printed after JumpTo, so it holds the marks made by the scan and the jump's own
    // entries.
    Console.WriteLine("Application log:");
    foreach (var line in log) Console.WriteLine("  " + line);
}
