/*
 * Checks license keys by format and verifies signed license responses offline. A stored string is
 * split by Unpack into a base64 token and a base64 signature. Decode checks the ECDSA SHA-256
 * signature over the raw token bytes before it parses the token's JSON into an Answer. MapPlan
 * turns the answer's plan text into a plan code, and ParseExpires turns its expiry text into a UTC
 * end-of-day instant. Pack and Unpack are inverses around the fixed prefix.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IXDABEX.DriverAI.Licensing;

/// <summary>
/// Cliente de licenciamiento: normaliza la clave de licencia y verifica offline el
/// token firmado con la clave pública ES256 del licenciador.
/// </summary>
public static partial class JalvitixLicensing
{
    public const string BaseUrl = "https://licensing.example";
    public const string ProgramSlug = "urudriver";
    public const string TokenPrefix = "urn1.";
    public const int OfflineGraceDays = 14;

    // Clave pública PEM (P-256, SubjectPublicKeyInfo). Publicable por diseño.
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqLj5Pi4pg6WpGZ2FIgUwlPc4x+1E\n" +
        "lCOPnfByx6TrsQH5rahrz9x32UEAEcLghFHcECcV0/KxD6+OOvcPAycCUw==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// The first group has 2 to 5 characters, followed by three groups of exactly four uppercase
    /// letters or digits, so "AB-12CD-34EF-56GH" matches.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9]{2,5}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$")]
    private static partial Regex KeyRegex();

    public static string NormalizeKey(string key) => key.Trim().ToUpperInvariant();

    /// <summary>
    /// Normalizing first means lowercase input or input with surrounding spaces still passes.
    /// </summary>
    public static bool LooksLikeKey(string key) => KeyRegex().IsMatch(NormalizeKey(key));

    /// <summary>
    /// Decodifica y verifica offline el token firmado (ES256 sobre los bytes del
    /// token; token y firma en base64 por separado).
    /// </summary>
    public static Answer? Decode(string tokenB64, string sigB64, ECDsa key)
    {
        try
        {
            var raw = Convert.FromBase64String(tokenB64);
            var sig = Convert.FromBase64String(sigB64);
            // The signature is checked before any JSON is read; a mismatch returns null, the same
            // as malformed base64 or JSON.
            if (!key.VerifyData(raw, sig, HashAlgorithmName.SHA256))
                return null;
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // A missing or non-string property becomes an empty string, so only Error in the
            // Answer can be null.
            string S(string k) => root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()! : "";
            // Only the JSON literal true counts; the string "true" or the number 1 gives false.
            bool ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            var err = S("error");
            // Ts is 0 when absent or not a 64-bit integer.
            long ts = root.TryGetProperty("ts", out var tsEl) && tsEl.TryGetInt64(out long t) ? t : 0L;
            return new Answer(ok, err.Length > 0 ? err : null, S("plan"), S("expires"),
                S("program"), S("key"), S("email"), S("nonce"), S("act"), ts);
        }
        catch (FormatException) { return null; }
        catch (JsonException) { return null; }
    }

    public sealed record Answer(bool Ok, string? Error, string Plan, string Expires,
        string Program, string Key, string Email, string Nonce, string Act, long Ts);

    /// <summary>plan de catálogo → plan de código.</summary>
    public static PlanCode MapPlan(string plan)
    {
        var p = (plan ?? "").ToUpperInvariant();
        // Matching runs on uppercased text and accepts several spellings; anything unmatched,
        // including null or empty, maps to Pro, never Free.
        if (p.Contains("TECHNIC") || p.Contains("TÉCNIC") || p.Contains("TECNIC")) return PlanCode.Technician;
        if (p.Contains("FAMIL")) return PlanCode.Family;
        return PlanCode.Pro;
    }

    /// <summary>"YYYY-MM-DD" → fin de día UTC (policy expiry de la respuesta firmada).</summary>
    public static DateTimeOffset? ParseExpires(string expires)
    {
        if (!DateOnly.TryParseExact(expires, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
            return null;
        // A valid date yields 23:59:59 UTC on that day; any other format or impossible date
        // returns null above.
        return new DateTimeOffset(d.ToDateTime(TimeOnly.FromTimeSpan(TimeSpan.FromHours(23)).Add(TimeSpan.FromMinutes(59)).Add(TimeSpan.FromSeconds(59))), TimeSpan.Zero);
    }

    public static string Pack(string tokenB64, string sigB64) => TokenPrefix + tokenB64 + "." + sigB64;

    public static (string TokenB64, string SigB64)? Unpack(string stored)
    {
        if (!stored.StartsWith(TokenPrefix, StringComparison.Ordinal)) return null;
        var parts = stored.Substring(TokenPrefix.Length).Split('.');
        // Anything other than exactly one dot after the prefix returns null.
        return parts.Length == 2 ? (parts[0], parts[1]) : null;
    }
}
