/*
 * Produces and checks signed license tokens. Sign serializes a LicensePayload to JSON,
 * base64url-encodes it and signs that text with ECDSA over SHA-256. Verify splits the token,
 * decodes both segments, checks the signature against the segment text, and deserializes only
 * after the signature passes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IXDABEX.DriverAI.Licensing;

/// <summary>
/// Signed license tokens: <c>ixdabex1.&lt;base64url(json)&gt;.&lt;base64url(sig)&gt;</c> with an
/// ECDSA SHA-256 signature.
/// </summary>
public static class LicenseTokenCodec
{
    /// <summary>
    /// Sign and Verify share these options, so enums such as PlanCode are written and read as their
    /// names; changing one side alone breaks round-tripping.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Sign a payload.</summary>
    public static string Sign(LicensePayload payload, ECDsa privateKey)
    {
        var json = B64(JsonSerializer.SerializeToUtf8Bytes(payload, Opts));
        // The signature covers the ASCII bytes of the base64url text rather than the raw JSON,
        // matching what Verify checks.
        var sig = privateKey.SignData(Encoding.ASCII.GetBytes(json), HashAlgorithmName.SHA256);
        return $"ixdabex1.{json}.{B64(sig)}";
    }

    /// <summary>Verify format + signature.</summary>
    public static (LicensePayload? Payload, string? Error) Verify(string token, ECDsa publicKey)
    {
        var parts = token.Split('.');
        if (parts.Length != 3 || parts[0] != "ixdabex1")
            return (null, "Formato de licencia no válido.");
        byte[] payload;
        byte[] sig;
        try
        {
            sig = UnB64(parts[2]);
            payload = UnB64(parts[1]);
        }
        catch (FormatException)
        {
            return (null, "Codificación no válida.");
        }
        // Signature is over the exact base64url payload segment (no re-serialization ambiguity);
        // ASCII avoids Encoding.UTF8.GetBytes overload resolution (UTF-8 vs span) ambiguity.
        if (!publicKey.VerifyData(Encoding.ASCII.GetBytes(parts[1]), sig, HashAlgorithmName.SHA256))
            return (null, "Firma de licencia no válida.");
        // Only format, encoding and signature are checked here; dates and device hash are returned
        // as-is for the caller.
        try
        {
            return (JsonSerializer.Deserialize<LicensePayload>(payload, Opts), null);
        }
        catch (JsonException)
        {
            return (null, "Contenido de licencia no válido.");
        }
    }

    /// <summary>
    /// Produces base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
    /// dropped.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores padding: a 22-character segment gets (4 - 2) % 4 = 2 '=' characters, and a
        // length divisible by four gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
