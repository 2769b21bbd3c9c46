using DalneRen.Core;
using System.Security.Cryptography;
using Xunit;

namespace DalneRen.Core.Tests;

/// <summary>The text, file and batch scan jobs through MetisApiClient and a stand-in server.</summary>
public sealed class ApiTests : IClassFixture<StubServer>
{
    /// <summary>
    /// "damn" starts at index 5 and "ass" at 33. "bass" is not matched because the server matches
    /// whole words only.
    /// </summary>
    private const string Text = "Well damn, the bass player is an ass.";
    private readonly StubServer _server;

    public ApiTests(StubServer server) => _server = server;

    /// <summary>
    /// The same assertions run once plain and once sealed, so sealing must not change what the
    /// caller gets.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ScanTextFindsTermsPlainAndSealed(bool encrypt)
    {
        using var client = new MetisApiClient(_server.Settings(encrypt));
        var res = client.ScanText(Text);

        Assert.True(res.HasProfanity);
        // For a sealed reply, the envelope is expected to be gone from the result, with matches,
        // details and cleaned text filled in from it.
        Assert.Null(res.Enc);
        Assert.Equal(["damn", "ass"], res.Matches);
        Assert.Equal([5, 33], res.Details.Select(d => d.StartIndex));
        // EndIndex is exclusive, and each term here is already lower case, so the slice equals the
        // term.
        Assert.All(res.Details, d => Assert.Equal(d.Term, Text[d.StartIndex..d.EndIndex]));
        // Masking keeps each word's length, so "damn" becomes four stars and the text keeps its
        // length.
        Assert.Equal("Well ****, the bass player is an ***.", res.CleanedText);
    }

    [Fact]
    public void DecryptFailedDropsTheKeyAndTheNextScanFetchesItAgain()
    {
        // Each built server makes its own RSA key pair and kid, so a key fetched from _server is
        // unknown to this one.
        using var other = new StubServer();
        var settings = _server.Settings();
        using var client = new MetisApiClient(settings);
        client.ScanText("hello");
        // The same settings object is changed after the client was built; the test relies on the
        // client reading ApiBase at call time.
        settings.ApiBase = other.Url;

        // The envelope is sealed for the old kid, so the other server answers decrypt_failed. The
        // retry then has to fetch the new key and succeed.
        var e = Assert.Throws<MetisApiException>(() => client.ScanText(Text));
        Assert.Contains("could not decrypt", e.Message);
        Assert.Equal(["damn", "ass"], client.ScanText(Text).Matches);
    }

    [Fact]
    public void BlankKeyFailsBeforeAndAtTheServer()
    {
        var settings = _server.Settings();
        settings.ApiKey = " ";
        using var client = new MetisApiClient(settings);
        // Port 1 gets no answer, so the expected message shows the blank key is refused before any
        // request is made.
        settings.ApiBase = "http://127.0.0.1:1";
        Assert.Contains("No API key configured", Assert.Throws<MetisApiException>(() => client.ScanText(Text)).Message);

        // ScanFile is expected to send the request anyway. The server's middleware turns the
        // whitespace-only X-Api-Key header into a 401.
        settings.ApiBase = _server.Url;
        var path = Path.GetTempFileName();
        var e = Assert.Throws<MetisApiException>(() => client.ScanFile(path, true));
        Assert.StartsWith("HTTP 401: ", e.Message);
        File.Delete(path);
    }

    [Fact]
    public void SealedEnvelopeOpensAndRejectsAChangedCiphertext()
    {
        using var rsa = RSA.Create(2048);
        using var crypto = new TransportCrypto();
        crypto.UseKey(new EnginePublicKey { Kid = "k1", KeySpki = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()) });
        var (env, key) = crypto.Seal("sealed text");

        Assert.Equal("k1", env.Kid);
        Assert.Equal(key, rsa.Decrypt(Convert.FromBase64String(env.Ek), RSAEncryptionPadding.OaepSHA256));
        Assert.Equal("sealed text", TransportCrypto.Open(env, key));
        // Swapping the first base64 character between A and B always changes the ciphertext, so
        // the GCM tag check has to fail.
        env.Ct = (env.Ct![0] == 'A' ? "B" : "A") + env.Ct[1..];
        Assert.Throws<MetisApiException>(() => TransportCrypto.Open(env, key));
    }

    [Fact]
    public void ScanFileReturnsTheReportAndTheCleanedCopy()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "line one is fine\nthis is bloody crap\n");
        using var client = new MetisApiClient(_server.Settings());
        var res = client.ScanFile(path, true);
        File.Delete(path);

        Assert.Equal(["bloody", "crap"], res.Report.Matches);
        // The newlines survive, and "bloody" and "crap" become 6 and 4 stars.
        Assert.Equal("line one is fine\nthis is ****** ****\n", res.CleanedText);
    }

    [Fact]
    public void BatchScanMapsMatchesBackToEachItem()
    {
        var settings = _server.Settings();
        // Set on the object rather than loaded, so the 500 floor that Load applies does not hold
        // here.
        settings.BatchChars = 20;
        using var client = new MetisApiClient(settings);
        string[] items = ["damn it, Damn", "all clean here", "what the hell", "bass", "crap"];

        var res = BatchScanner.ScanItems(items, client, settings);

        // Each item gets its own distinct lower-case terms. "damn it, Damn" gives one "damn", and
        // "bass" gives nothing.
        Assert.Equal(["damn", "", "hell", "", "crap"], res.MatchesPerItem);
        Assert.Equal(4, res.ApiCalls);
        Assert.Equal(3, res.FlaggedCount);
    }
}
