using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalneRen.Core;

/// <summary>
/// Persisted app settings, stored as JSON in the user's application data folder.
/// </summary>
public sealed class MetisSettings
{
    /// <summary>
    /// Property names are fixed by JsonPropertyName, so renaming a C# property keeps existing
    /// settings files readable.
    /// </summary>
    [JsonPropertyName("product")]
    public string Product { get; set; } = "DalneRen Profanity Scanner";

    [JsonPropertyName("copyright")]
    public string Copyright { get; set; } = "© Pridafen - DalneRen";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "https://www.vendor-site.example";

    [JsonPropertyName("apiBase")]
    public string ApiBase { get; set; } = "https://api.scan-portal.example";

    [JsonPropertyName("apiKey")]
    public string ApiKey { get; set; } = "";

    /// <summary>
    /// Seal scan text for the engine when its public key is available.
    /// When off, scans are sent as plain JSON.
    /// </summary>
    [JsonPropertyName("encrypt")]
    public bool Encrypt { get; set; } = true;

    [JsonPropertyName("enableFuzzyMatch")]
    public bool FuzzyMatch { get; set; } = true;

    [JsonPropertyName("enableReverseMatch")]
    public bool ReverseMatch { get; set; } = true;

    [JsonPropertyName("enableObfuscationMatch")]
    public bool ObfuscationMatch { get; set; } = true;

    /// <summary>
    /// Clamped to 0..3 on load; values set in code are not clamped.
    /// </summary>
    [JsonPropertyName("maxEditDistance")]
    public int MaxEditDistance { get; set; } = 1;

    /// <summary>
    /// Upper bound on joined text per scan call; raised to at least 500 on load. A single item
    /// longer than this is still sent alone.
    /// </summary>
    [JsonPropertyName("batchChars")]
    public int BatchChars { get; set; } = 15000;

    /// <summary>clean = ask the API to return a cleaned copy of the text.</summary>
    [JsonPropertyName("clean")]
    public bool Clean { get; set; } = false;

    [JsonPropertyName("highlightMatches")]
    public bool HighlightMatches { get; set; } = true;

    /// <summary>Show the splash banner on launch.</summary>
    [JsonPropertyName("showSplash")]
    public bool ShowSplash { get; set; } = true;

    /// <summary>Path to the splash banner PNG.</summary>
    [JsonPropertyName("splashImagePath")]
    public string SplashImagePath { get; set; } =
        @"C:\Background-website\dalneren-splash-531x186.png";

    /// <summary>Directory holding the settings file (created on save if missing).</summary>
    public static string SettingsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalneRen");

    public static string SettingsPath =>
        Path.Combine(SettingsDir, "dalneren-settings.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Loads settings from disk, falling back to defaults if absent or invalid.</summary>
    public static MetisSettings Load()
    {
        // Any read or parse error yields defaults; the bad file is left on disk until the next
        // Save overwrites it.
        try
        {
            if (File.Exists(SettingsPath))
            {
                string json = File.ReadAllText(SettingsPath);
                var loaded = JsonSerializer.Deserialize<MetisSettings>(json, JsonOpts);
                if (loaded != null)
                {
                    // Range fixes apply only to loaded files; defaults already lie in range.
                    if (loaded.BatchChars < 500) loaded.BatchChars = 500;
                    if (loaded.MaxEditDistance < 0) loaded.MaxEditDistance = 0;
                    if (loaded.MaxEditDistance > 3) loaded.MaxEditDistance = 3;
                    return loaded;
                }
            }
        }
        catch
        {
            // Corrupt settings file - fall through to defaults.
        }
        return new MetisSettings();
    }

    /// <summary>Persists settings to the JSON file (UTF-8 without BOM).</summary>
    public void Save()
    {
        // Creates the folder on first save; an existing folder is left as is.
        Directory.CreateDirectory(SettingsDir);
        string json = JsonSerializer.Serialize(this, JsonOpts);
        // No BOM, so the file starts directly with JSON.
        File.WriteAllText(SettingsPath, json, new UTF8Encoding(false));
    }
}
