/*
 * Hashes files or byte buffers with SHA-256 into lowercase hex and compares hex digests in
 * constant time. VerifyFileAsync streams the file through ComputeSha256Async and then hands the
 * result to FixedTimeEqualsHex.
 */
using System.Security.Cryptography;

namespace IXDABEX.DriverAI.Security;

/// <summary>Verificación SHA-256 con streaming (no carga todo en memoria) y comparación en tiempo constante.</summary>
public static class HashGuard
{
    /// <summary>
    /// Exactly 64 hex digits (32 bytes), in upper or lower case; null or any other length fails.
    /// </summary>
    public static bool IsValidSha256Hex(string? hex)
        => hex is { Length: 64 } && hex.All(Uri.IsHexDigit);

    public static async Task<string> ComputeSha256Async(string path, CancellationToken ct = default)
    {
        const int BufferBytes = 1024 * 64;
        await using var fs = new FileStream(
            path,
            new FileStreamOptions
            {
                Access = FileAccess.Read,
                Mode = FileMode.Open,
                Share = FileShare.Read,
                BufferSize = BufferBytes,
                Options = FileOptions.Asynchronous | FileOptions.SequentialScan,
            });
        // The hash is computed over the stream in chunks, and the token can cancel a long read.
        var bytes = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>Hash SHA-256 (minúsculas) de un buffer.</summary>
    public static string ComputeSha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>Comparación de hashes hex en TIEMPO CONSTANTE (nunca ==/Equals para secretos).</summary>
    public static bool FixedTimeEqualsHex(string? a, string? b)
    {
        if (!IsValidSha256Hex(a) || !IsValidSha256Hex(b)) return false;
        // Compares decoded bytes, not strings, so an uppercase and a lowercase form of the same
        // digest are equal.
        return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(a!), Convert.FromHexString(b!));
    }

    public static async Task<bool> VerifyFileAsync(string path, string expectedSha256, CancellationToken ct = default)
    {
        var actual = await ComputeSha256Async(path, ct).ConfigureAwait(false);
        // A malformed expected value gives false here rather than an exception.
        return FixedTimeEqualsHex(actual, expectedSha256);
    }
}
