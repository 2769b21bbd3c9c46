/*
 * Sends text and files to a scan API over HTTP, turns the JSON replies into response objects and
 * raises MetisApiException on failure. For a text scan, the engine key is looked up through
 * /api/pubkey on the first call and the result is cached in two flags. When sealing is on and a
 * key is held, the text travels inside a sealed envelope, and the per-request session key later
 * opens the sealed reply. A decrypt_failed error clears the cached check, so the next scan fetches
 * the key again.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DalneRen.Core;

/// <summary>Thrown when the API returns an error or cannot be reached.</summary>
public sealed class MetisApiException : Exception
{
    public MetisApiException(string message) : base(message) { }
}

/// <summary>
/// Thin HTTP client for the DalneRen scan API.
/// When <see cref="MetisSettings.Encrypt"/> is set (the default), scan text is
/// sealed for the engine - the key is fetched from <c>/api/pubkey</c> and the
/// client falls back to plaintext when encryption is unavailable.
/// </summary>
public sealed class MetisApiClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly MetisSettings _settings;
    /// <summary>
    /// Set after the first key lookup, whether it succeeded or failed, so /api/pubkey is requested
    /// only once until a decrypt_failed reply clears it.
    /// </summary>
    private bool _encryptionChecked;
    private bool _encryptionAvailable;
    private readonly TransportCrypto _crypto = new();

    /// <summary>
    /// Optional context tag sent as the X-Scan-Context header; null or blank
    /// sends no header.
    /// </summary>
    public string? ScanContext { get; set; }

    public MetisApiClient(MetisSettings settings)
    {
        _settings = settings;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // The header value is captured here, so a later change to settings.ApiKey reaches the
        // check in ScanText but not the header sent.
        _http.DefaultRequestHeaders.Add("X-Api-Key", settings.ApiKey);
    }

    /// <summary>Scans plain text and returns flagged terms.</summary>
    public ScanResponse ScanText(string text)
    {
        if (string.IsNullOrWhiteSpace(_settings.ApiKey))
            throw new MetisApiException(
                "No API key configured. Open Settings and paste the key from " +
                "www.scan-portal.example > My Account.");

        // The plaintext body is built first and stays as the request body when sealing is off or
        // no engine key is available.
        string body = JsonSerializer.Serialize(new
        {
            text,
            clean = _settings.Clean,
            enableFuzzyMatch = _settings.FuzzyMatch,
            enableReverseMatch = _settings.ReverseMatch,
            enableObfuscationMatch = _settings.ObfuscationMatch,
            maxEditDistance = _settings.MaxEditDistance,
        });

        // The session key is kept only for a sealed request and is needed to open the engine's
        // sealed reply.
        byte[]? sessionKey = null;
        if (_settings.Encrypt && EnsureEngineKey())
        {
            (var env, sessionKey) = _crypto.Seal(text);
            // The sealed body swaps the text for the envelope but keeps the same option fields, so
            // only the text itself is sealed.
            body = JsonSerializer.Serialize(new
            {
                enc = env,
                clean = _settings.Clean,
                enableFuzzyMatch = _settings.FuzzyMatch,
                enableReverseMatch = _settings.ReverseMatch,
                enableObfuscationMatch = _settings.ObfuscationMatch,
                maxEditDistance = _settings.MaxEditDistance,
            });
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, Base() + "/api/scan/text")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrWhiteSpace(ScanContext))
            req.Headers.TryAddWithoutValidation("X-Scan-Context", ScanContext);
        using var resp = _http.Send(req);
        string json = Read(resp);
        if (!resp.IsSuccessStatusCode)
        {
            // Clearing the checked flag after Invalidate makes the next ScanText call ask
            // /api/pubkey for the key again instead of reusing the cached result.
            if (json.Contains("decrypt_failed", StringComparison.OrdinalIgnoreCase))
            {
                _crypto.Invalidate();
                _encryptionChecked = false;
                throw new MetisApiException(
                    "The engine could not decrypt this scan - its key may have changed. Try again.");
            }
            throw new MetisApiException($"HTTP {(int)resp.StatusCode}: {json}");
        }

        var payload = JsonSerializer.Deserialize<ScanResponse>(json, JsonOpts)
            ?? throw new MetisApiException("Empty response from the API.");

        // Both conditions are needed, because an envelope in a reply to a plaintext request has no
        // session key to open it. Missing fields in the opened body become empty values, so
        // callers get empty lists rather than null.
        if (payload.Enc != null && sessionKey != null)
        {
            var opened = SealedScanBody.Parse(TransportCrypto.Open(payload.Enc, sessionKey));
            payload.CleanedText = opened.CleanedText ?? "";
            payload.Matches = opened.Matches ?? new List<string>();
            payload.Details = opened.Details ?? new List<ScanDetail>();
            payload.Enc = null;
        }
        return payload;
    }

    /// <summary>Scans an extracted text file; "clean" returns the redacted copy.</summary>
    public FileScanResponse ScanFile(string path, bool clean)
    {
        using var form = new MultipartFormDataContent();
        var fileContent = new ByteArrayContent(File.ReadAllBytes(path));
        fileContent.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
        form.Add(fileContent, "file", Path.GetFileName(path));
        // The flag is sent as a lower-case string form field next to the file part.
        form.Add(new StringContent(clean ? "true" : "false"), "clean");

        using var req = new HttpRequestMessage(HttpMethod.Post, Base() + "/api/scan/file")
        {
            Content = form,
        };
        using var resp = _http.Send(req);
        string json = Read(resp);
        if (!resp.IsSuccessStatusCode)
            throw new MetisApiException($"HTTP {(int)resp.StatusCode}: {json}");
        return JsonSerializer.Deserialize<FileScanResponse>(json, JsonOpts)
            ?? throw new MetisApiException("Empty response from the API.");
    }

    private string Base() => _settings.ApiBase.TrimEnd('/');

    private bool EnsureEngineKey()
    {
        // On later calls the cached flag is combined with HasKey, so a key dropped by the crypto
        // object switches scans to plaintext without a new lookup.
        if (_encryptionChecked) return _encryptionAvailable && _crypto.HasKey;
        _encryptionChecked = true;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Base() + "/api/pubkey");
            using var resp = _http.Send(req);
            if (!resp.IsSuccessStatusCode) { _encryptionAvailable = false; return false; }
            var key = JsonSerializer.Deserialize<EnginePublicKey>(Read(resp), JsonOpts);
            if (key == null || string.IsNullOrWhiteSpace(key.KeySpki))
            { _encryptionAvailable = false; return false; }
            _crypto.UseKey(key);
            _encryptionAvailable = true;
            return true;
        }
        catch
        {
            // Any exception, such as a network failure or unreadable JSON, turns sealing off for
            // this client instead of failing the scan.
            _encryptionAvailable = false;
            return false;
        }
    }

    private static string Read(HttpResponseMessage resp)
    {
        // The body is read synchronously to match the blocking Send calls and is returned on error
        // and success alike, so error messages can include it.
        using var reader = new StreamReader(resp.Content.ReadAsStream());
        return reader.ReadToEnd();
    }

    public void Dispose()
    {
        _crypto.Dispose();
        _http.Dispose();
    }
}
