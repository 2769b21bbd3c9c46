// Stand-in for the vendor's scan API, which can't be reached here. It serves /api/pubkey,
// /api/scan/text (plain or sealed) and /api/scan/file as src/ApiClient.cs calls them. The match
// options in a request are read but not applied: the scan is plain case-insensitive whole-word
// matching against the short word list below.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using DalneRen.Core;

ScanApiServer.Build(args).Run();

/// <summary>Builds the stand-in scan server; Program and the tests start what it returns.</summary>
public static class ScanApiServer
{
    private static readonly Regex Listed = new(@"\b(damn|hell|crap|ass|bloody|bugger)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Maps the endpoints on a new app; a fresh RSA key pair is made for each app.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var rsa = RSA.Create(2048);
        var spki = rsa.ExportSubjectPublicKeyInfo();
        string kid = "stub-" + Convert.ToHexString(SHA256.HashData(spki))[..12].ToLowerInvariant();

        app.Use(async (ctx, next) =>
        {
            if (string.IsNullOrWhiteSpace(ctx.Request.Headers["X-Api-Key"]))
                await Results.Json(new { error = "missing api key" }, statusCode: 401).ExecuteAsync(ctx);
            else
                await next(ctx);
        });

        app.MapGet("/api/pubkey", () => new EnginePublicKey
        {
            Kid = kid, Alg = "RSA-OAEP-256+A256GCM", KeySpki = Convert.ToBase64String(spki),
        });

        app.MapPost("/api/scan/text", (ScanRequest req) =>
        {
            var clock = Stopwatch.StartNew();
            if (req.Enc == null) return Results.Json(Scan(req.Text ?? "", req.Clean, clock));

            byte[] key;
            string text;
            try
            {
                if (req.Enc.Kid != kid) throw new CryptographicException("unknown kid");
                key = rsa.Decrypt(Convert.FromBase64String(req.Enc.Ek), RSAEncryptionPadding.OaepSHA256);
                text = TransportCrypto.Open(req.Enc, key);
            }
            catch (Exception e) when (e is CryptographicException or FormatException or MetisApiException)
            {
                return Results.Json(new { error = "decrypt_failed" }, statusCode: 400);
            }

            var res = Scan(text, req.Clean, clock);
            var body = JsonSerializer.SerializeToUtf8Bytes(new SealedScanBody
            {
                OriginalText = text, CleanedText = res.CleanedText, Matches = res.Matches, Details = res.Details,
            });
            var nonce = RandomNumberGenerator.GetBytes(12);
            var cipher = new byte[body.Length];
            var tag = new byte[16];
            using (var gcm = new AesGcm(key, 16))
                gcm.Encrypt(nonce, body, cipher, tag);
            return Results.Json(new
            {
                hasProfanity = res.HasProfanity, decision = res.Decision, timeTakenMs = res.TimeTakenMs,
                enc = new
                {
                    v = 1, kid, iv = Convert.ToBase64String(nonce),
                    ct = Convert.ToBase64String(cipher), tag = Convert.ToBase64String(tag),
                },
            });
        });

        app.MapPost("/api/scan/file", async (HttpRequest http) =>
        {
            var clock = Stopwatch.StartNew();
            var form = await http.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null) return Results.Json(new { error = "no file" }, statusCode: 400);
            using var reader = new StreamReader(file.OpenReadStream(), Encoding.UTF8);
            var report = Scan(await reader.ReadToEndAsync(), form["clean"] == "true", clock);
            return Results.Json(new FileScanResponse
            {
                JobId = Guid.NewGuid().ToString("N"), Report = report, CleanedText = report.CleanedText,
            });
        });
        return app;
    }

    /// <summary>Finds the listed words in the text; a clean scan masks each one with '*'.</summary>
    private static ScanResponse Scan(string text, bool clean, Stopwatch clock)
    {
        var found = Listed.Matches(text);
        var details = found.Select(m => new ScanDetail
        {
            Term = m.Value.ToLowerInvariant(), MatchedText = m.Value,
            StartIndex = m.Index, EndIndex = m.Index + m.Length,
        }).ToList();
        return new ScanResponse
        {
            HasProfanity = details.Count > 0,
            Decision = details.Count > 0 ? "flagged" : "clean",
            Matches = details.Select(d => d.Term).Distinct().ToList(),
            Details = details,
            CleanedText = clean ? Listed.Replace(text, m => new string('*', m.Length)) : "",
            TimeTakenMs = clock.Elapsed.TotalMilliseconds,
        };
    }
}

/// <summary>The body of POST /api/scan/text: plain text, or a sealed envelope in its place.</summary>
public sealed class ScanRequest
{
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("enc")] public EngineEnvelope? Enc { get; set; }
    [JsonPropertyName("clean")] public bool Clean { get; set; }
    [JsonPropertyName("enableFuzzyMatch")] public bool EnableFuzzyMatch { get; set; }
    [JsonPropertyName("enableReverseMatch")] public bool EnableReverseMatch { get; set; }
    [JsonPropertyName("enableObfuscationMatch")] public bool EnableObfuscationMatch { get; set; }
    [JsonPropertyName("maxEditDistance")] public int MaxEditDistance { get; set; }
}
