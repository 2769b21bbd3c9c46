using System.Text.Json.Serialization;

namespace DalneRen.Core;

/// <summary>Response from /api/scan/text.</summary>
public sealed class ScanResponse
{
    /// <summary>
    /// All fields are overwritten with defaults when the API omits them, so consumers never see
    /// null lists or strings.
    /// </summary>
    [JsonPropertyName("hasProfanity")]
    public bool HasProfanity { get; set; }

    [JsonPropertyName("decision")]
    public string Decision { get; set; } = "";

    [JsonPropertyName("matches")]
    public List<string> Matches { get; set; } = new();

    [JsonPropertyName("details")]
    public List<ScanDetail> Details { get; set; } = new();

    [JsonPropertyName("cleanedText")]
    public string CleanedText { get; set; } = "";

    [JsonPropertyName("timeTakenMs")]
    public double TimeTakenMs { get; set; }

    /// <summary>Engine response envelope (present when the scan ran encrypted).</summary>
    [JsonPropertyName("enc")]
    public EngineEnvelope? Enc { get; set; }
}

/// <summary>
/// One match in the scanned text; indices are offsets into the text that was sent, which batch
/// scanning relies on to map matches back to items.
/// </summary>
public sealed class ScanDetail
{
    [JsonPropertyName("term")]
    public string Term { get; set; } = "";

    [JsonPropertyName("matchedText")]
    public string MatchedText { get; set; } = "";

    /// <summary>
    /// Only StartIndex is used to assign a match to a batched item; EndIndex is not read by this
    /// library.
    /// </summary>
    [JsonPropertyName("startIndex")]
    public int StartIndex { get; set; }

    [JsonPropertyName("endIndex")]
    public int EndIndex { get; set; }

    [JsonPropertyName("isFuzzy")]
    public bool IsFuzzy { get; set; }

    [JsonPropertyName("isReversed")]
    public bool IsReversed { get; set; }

    [JsonPropertyName("isObfuscated")]
    public bool IsObfuscated { get; set; }
}

/// <summary>Response from /api/scan/file.</summary>
public sealed class FileScanResponse
{
    /// <summary>
    /// The nested report is replaced with an empty ScanResponse rather than null when absent from
    /// the JSON.
    /// </summary>
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = "";

    [JsonPropertyName("report")]
    public ScanResponse Report { get; set; } = new();

    [JsonPropertyName("cleanedText")]
    public string CleanedText { get; set; } = "";
}
