/*
 * Points XDG_CONFIG_HOME at a fresh temporary folder for each test, so Save and Load use the real
 * settings path under it. xUnit makes a new instance for every test: the constructor sets the
 * variable and Dispose restores it and deletes the folder. The variable is process-wide.
 */
using DalneRen.Core;
using Xunit;

namespace DalneRen.Core.Tests;

/// <summary>Save and Load through the real settings path, in a temporary config folder.</summary>
public sealed class SettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dalneren-cfg").FullName;
    /// <summary>
    /// Kept to be put back in Dispose; a null value removes the variable again.
    /// </summary>
    private readonly string? _oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldXdg);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void SaveThenLoadKeepsTheValues()
    {
        new MetisSettings
        {
            ApiBase = "http://127.0.0.1:5080", ApiKey = "key-1", Encrypt = false,
            MaxEditDistance = 2, BatchChars = 800, Clean = true, HighlightMatches = false,
        }.Save();

        // The settings file sits in a DalneRen folder under the config home.
        Assert.Equal(Path.Combine(_dir, "DalneRen", "dalneren-settings.json"), MetisSettings.SettingsPath);
        var loaded = MetisSettings.Load();
        Assert.Equal("http://127.0.0.1:5080", loaded.ApiBase);
        Assert.Equal("key-1", loaded.ApiKey);
        Assert.False(loaded.Encrypt);
        Assert.Equal(2, loaded.MaxEditDistance);
        Assert.Equal(800, loaded.BatchChars);
        Assert.True(loaded.Clean);
        Assert.False(loaded.HighlightMatches);
    }

    /// <summary>
    /// Load clamps BatchChars to at least 500 and MaxEditDistance to 0..3. So 100 becomes 500 and
    /// -2 becomes 0, and 499 becomes 500 and 9 becomes 3.
    /// </summary>
    [Theory]
    [InlineData(100, -2, 500, 0)]
    [InlineData(499, 9, 500, 3)]
    public void LoadBringsValuesIntoRange(int batchChars, int maxEdit, int wantBatch, int wantEdit)
    {
        new MetisSettings { BatchChars = batchChars, MaxEditDistance = maxEdit }.Save();
        var loaded = MetisSettings.Load();
        Assert.Equal(wantBatch, loaded.BatchChars);
        Assert.Equal(wantEdit, loaded.MaxEditDistance);
    }

    [Fact]
    public void CorruptFileGivesDefaults()
    {
        new MetisSettings { ApiKey = "key-1" }.Save();
        // A file that is not valid JSON is expected to load as defaults (empty key, 15000 chars)
        // rather than throw.
        File.WriteAllText(MetisSettings.SettingsPath, "{ not json");
        var loaded = MetisSettings.Load();
        Assert.Equal("", loaded.ApiKey);
        Assert.Equal(15000, loaded.BatchChars);
    }
}
