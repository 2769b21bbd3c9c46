using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalneRen.Core;

/// <summary>
/// The engine's public key as served by GET /api/pubkey. The SPKI travels
/// base64-encoded.
/// </summary>
public sealed class EnginePublicKey
{
    [JsonPropertyName("kid")]    public string Kid    { get; set; } = "";
    [JsonPropertyName("alg")]    public string Alg    { get; set; } = "";
    [JsonPropertyName("keySpki")] public string KeySpki { get; set; } = "";
}

/// <summary>
/// The v1 sealed envelope: the RSA-wrapped AES key (ek, sent with requests only), the GCM nonce,
/// ciphertext and tag, all base64.
/// </summary>
public sealed class EngineEnvelope
{
    [JsonPropertyName("v")]   public int V { get; set; }
    [JsonPropertyName("kid")] public string Kid { get; set; } = "";
    [JsonPropertyName("ek")]  public string Ek { get; set; } = "";
    [JsonPropertyName("iv")]  public string? Iv { get; set; }
    [JsonPropertyName("ct")]  public string? Ct { get; set; }
    [JsonPropertyName("tag")] public string? Tag { get; set; }
}

/// <summary>
/// Hybrid envelope crypto against the engine (format v1):
///
///   seal: a fresh random 32-byte AES key; encrypt the text with AES-256-GCM
///         (12-byte nonce, 16-byte tag); RSA-OAEP-SHA256 wrap ONLY the
///         256-bit AES key under the engine's public key.
///   open: the reply is encrypted under that same AES key (the session key);
///         changing one character of the ciphertext fails authentication.
///
/// Thread-safe for concurrent sends: each call draws a fresh key from
/// the RNG, and key/kid swaps are lock-guarded.
/// </summary>
public sealed class TransportCrypto : IDisposable
{
    private readonly object _gate = new();
    private RSA? _engineKey;
    private string _kid = "";

    private const int AesKeyBytes = 32;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    public string KeyId { get { lock (_gate) return _kid; } }

    public void UseKey(EnginePublicKey key)
    {
        // The SPKI is decoded and imported before the lock is taken; bad base64 or a bad key
        // throws here and leaves the current key and kid in place.
        var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.KeySpki), out _);
        lock (_gate)
        {
            // The old key is disposed only after a new one has been imported.
            _engineKey?.Dispose();
            _engineKey = rsa;
            _kid = key.Kid;
        }
    }

    public bool HasKey { get { lock (_gate) return _engineKey != null; } }

    public void Invalidate()
    {
        lock (_gate) { _engineKey?.Dispose(); _engineKey = null; _kid = ""; }
    }

    /// <summary>Seal text into an envelope; also returns the session AES key needed to open the reply.</summary>
    public (EngineEnvelope Envelope, byte[] SessionKey) Seal(string text)
    {
        RSA key;
        string kid;
        lock (_gate)
        {
            // The key and kid are read together under the lock, so a concurrent UseKey cannot pair
            // one key with the other kid.
            key = _engineKey ?? throw new MetisApiException("No engine public key. Fetch /api/pubkey before encrypting.");
            kid = _kid;
        }

        // A fresh key and nonce are drawn on every call, so a nonce is never reused under the same
        // AES key.
        var aesKey = RandomNumberGenerator.GetBytes(AesKeyBytes);
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var plain = Encoding.UTF8.GetBytes(text);
        // GCM does not pad, so the ciphertext is exactly as long as the UTF-8 text; 5 text bytes
        // give 5 ciphertext bytes plus the 16-byte tag.
        var cipher = new byte[plain.Length];
        var tag = new byte[TagBytes];

        using (var gcm = new AesGcm(aesKey, TagBytes))
            gcm.Encrypt(nonce, plain, cipher, tag);

        // Only the 32-byte AES key goes through RSA-OAEP-SHA256, so the size of the text is not
        // limited by the RSA key size; a 2048-bit key wraps at most 190 bytes.
        var wrapped = key.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA256);

        var env = new EngineEnvelope
        {
            V = 1,
            Kid = kid,
            Ek = Convert.ToBase64String(wrapped),
            Iv = Convert.ToBase64String(nonce),
            Ct = Convert.ToBase64String(cipher),
            Tag = Convert.ToBase64String(tag),
        };
        // The caller keeps this key to open the reply; the envelope carries it only in RSA-wrapped
        // form.
        return (env, aesKey);
    }

    /// <summary>
    /// Decrypt an engine reply with the session key. Throws MetisApiException when a
    /// field is missing or the tag does not match; on a tag mismatch the
    /// plaintext is never released.
    /// </summary>
    public static string Open(EngineEnvelope envelope, byte[] sessionKey)
    {
        // Each missing field throws before any decoding is done.
        var nonce = Convert.FromBase64String(envelope.Iv ?? throw new MetisApiException("Reply envelope has no iv."));
        var cipher = Convert.FromBase64String(envelope.Ct ?? throw new MetisApiException("Reply envelope has no ct."));
        var tag = Convert.FromBase64String(envelope.Tag ?? throw new MetisApiException("Reply envelope has no tag."));
        var plain = new byte[cipher.Length];

        try
        {
            using var gcm = new AesGcm(sessionKey, TagBytes);
            // The plaintext buffer is read only after Decrypt returns, so a tag mismatch never
            // reaches the UTF-8 decoding.
            gcm.Decrypt(nonce, cipher, tag, plain);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new MetisApiException("The reply failed its integrity check; it was altered in transit.");
        }

        return Encoding.UTF8.GetString(plain);
    }

    public void Dispose()
    {
        lock (_gate) { _engineKey?.Dispose(); _engineKey = null; }
    }
}

/// <summary>
/// A decrypted scan reply body: the original and cleaned texts, the names
/// of the matches, and their details.
/// </summary>
public sealed class SealedScanBody
{
    [JsonPropertyName("originalText")] public string? OriginalText { get; set; }
    [JsonPropertyName("cleanedText")]  public string? CleanedText  { get; set; }
    [JsonPropertyName("matches")]      public List<string>? Matches { get; set; }
    [JsonPropertyName("details")]      public List<ScanDetail>? Details { get; set; }

    public static SealedScanBody Parse(string json)
    {
        // A JSON literal null deserializes to null, so an empty body is returned in its place.
        return JsonSerializer.Deserialize<SealedScanBody>(json, Opts)
            ?? new SealedScanBody();
    }

    private static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };
}
