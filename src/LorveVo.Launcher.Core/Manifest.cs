/*
 * Defines the typed update manifest and checks a signed manifest text before trusting it. Verify
 * splits the text into a JSON body and a trailing base64 signature, checks the signature over the
 * body's UTF-8 bytes with the given key, and only then deserializes the body using web (camelCase)
 * defaults. Every failure after a non-null text yields null.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorveVo.Launcher.Core;

/// <summary>The Ed25519-signed update manifest of one channel.</summary>
public sealed record Manifest(
    string Channel,
    int Latest,
    int Minimum,
    FullClient Full,
    IReadOnlyList<PatchInfo> Patches,
    LauncherInfo Launcher,
    GatewayInfo Gateway,
    bool Maintenance,
    DateTimeOffset SignedAt);

public sealed record FullClient(int Version, string Url, IReadOnlyList<string> Mirrors, long Size, string Sha256)
{
    /// <summary>Download URLs in priority order: primary then the mirrors.</summary>
    public IReadOnlyList<string> Urls => [Url, .. Mirrors];
}

public sealed record PatchInfo(int From, int To, string Url, long Size, string Sha256);

public sealed record LauncherInfo(string Version, string Url, string Sha256);

public sealed record GatewayInfo(string Host, int Port);

/// <summary>
/// Verifies the Ed25519 signature of a signed manifest (body followed by ",\"signature\":\"...\"}")
/// and returns the typed manifest; null for a missing/invalid signature, malformed JSON or missing sections (fail closed).
/// </summary>
public static partial class ManifestVerifier
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The signature must be the last property; 86 base64 characters plus "==" decode to exactly 64
    /// bytes, the Ed25519 signature size.
    /// </summary>
    [GeneratedRegex("^(\\{[\\s\\S]*),\"signature\":\"([A-Za-z0-9+/]{86}==)\"\\}$")]
    private static partial Regex Signed();

    public static Manifest? Verify(string text, string publicKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(text);
        var m = Signed().Match(text);
        if (!m.Success || !TryKey(publicKeyBase64, out var key))
        {
            return null;
        }

        // Group 1 stops before the signature property, so re-adding "}" gives the signed bytes:
        // {"channel":"x","signature":"…"} becomes {"channel":"x"}. Any whitespace or key-order
        // change breaks verification.
        var body = m.Groups[1].Value + "}";
        var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        verifier.Init(false, key);
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);
        verifier.BlockUpdate(bytes, 0, bytes.Length);
        if (!verifier.VerifySignature(Convert.FromBase64String(m.Groups[2].Value)))
        {
            return null;
        }

        try
        {
            var man = JsonSerializer.Deserialize<Manifest>(body, Json);
            // Missing sections deserialize as null, so they are checked here.
            return man is { Full: not null, Patches: not null, Launcher: not null, Gateway: not null } ? man : null;
        }
        catch (JsonException)
        {
            return null; // fail closed: verified signature but malformed json
        }
    }

    private static bool TryKey(string publicKeyBase64, out Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters? key)
    {
        key = null;
        if (string.IsNullOrEmpty(publicKeyBase64))
        {
            return false;
        }

        // Only exactly 32 bytes are accepted; a 33-byte decode fails the written check and longer
        // input fails the decode.
        Span<byte> raw = stackalloc byte[33];
        if (!Convert.TryFromBase64String(publicKeyBase64, raw, out var written) || written != 32)
        {
            return false;
        }

        try
        {
            // An ArgumentException from the key constructor becomes false.
            key = new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters([.. raw[..32]]);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
