using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fast.Core.Util;

namespace Fast.Core.Update;

/// <summary>
/// What the update endpoint serves:
/// { version, files: { win-x64: {url, sha256}, linux-arm64: {url, sha256} },
///   signature }
///
/// The signature covers SignedText below and nothing else. It is an ECDSA
/// signature over SHA-256, checked against a public key given as SPKI base64.
/// </summary>
public sealed record UpdateManifest
{
    public string Version { get; init; } = "";
    public Dictionary<string, UpdateFile> Files { get; init; } = new();
    public string Signature { get; init; } = "";

    /// Canonical form the signature is taken over. Line-oriented rather than
    /// JSON so the server can reproduce it without reimplementing a serializer.
    /// Order is fixed; sha256s are already 64 hex chars so the whole thing is
    /// unambiguous.
    [JsonIgnore]
    public string SignedText
    {
        get
        {
            var sb = new StringBuilder("fastpos-update-v1\n").Append(Version).Append('\n');
            // Ordinal key order makes the text independent of dictionary order and culture, so
            // client and server produce the same bytes.
            foreach (var (arch, f) in Files.OrderBy(f => f.Key, StringComparer.Ordinal))
                sb.Append(arch).Append(' ').Append(f.Url).Append(' ').Append(f.Sha256.ToLowerInvariant()).Append('\n');
            return sb.ToString();
        }
    }

    public static UpdateManifest? Parse(string json)
    {
        // Malformed JSON gives null, and so does the JSON literal null.
        try { return JsonSerializer.Deserialize<UpdateManifest>(json, Json.Options); }
        catch (JsonException) { return null; }
    }

    public bool VerifySignature(string publicKeySpkiBase64)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
            // The signature must be raw r||s of fixed width (P1363), not DER; bad base64 or key
            // material returns false via the catches.
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(SignedText),
                Convert.FromBase64String(Signature), HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
    }

    /// The file for this build, or null if there is nothing usable. Every reason
    /// a till might refuse is a null here: version not newer, the arch absent,
    /// the URL not https, or the signature wrong or absent.
    public UpdateFile? PickFor(string currentVersion, string arch, string publicKeySpkiBase64)
    {
        // Cheap checks run first and the signature check last; any failure gives null.
        if (!IsNewer(Version, currentVersion)) return null;
        if (!Files.TryGetValue(arch, out var file)) return null;
        if (!file.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        if (!VerifySignature(publicKeySpkiBase64)) return null;
        return file;
    }

    /// Strict: 1.4.0 is not newer than 1.4.0, and 0.9.x never downgrades 1.x.
    /// Versions that do not parse compare as equal, which refuses the update.
    public static bool IsNewer(string candidate, string current)
    {
        if (!System.Version.TryParse(candidate, out var c) || !System.Version.TryParse(current, out var cur)) return false;
        return Normalise(c) > Normalise(cur);
    }

    /// Version.Build is -1 when absent and the revision is dropped, so "1.0",
    /// "1.0.0" and "1.0.0.0" compare equal.
    private static Version Normalise(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    public static async Task<string> Sha256Of(string path)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream);
        // Lower-case hex, the same form SignedText uses for hashes.
        return Convert.ToHexStringLower(hash);
    }
}
