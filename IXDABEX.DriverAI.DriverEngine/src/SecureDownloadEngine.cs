using System.Security.Cryptography;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>One secure download job: integrity data and destination name are <b>mandatory</b> — a package
/// without an expected SHA-256 is refused (we never "download and hope").</summary>
public sealed record DownloadRequest(string Id, Uri Url, string ExpectedSha256, long? ExpectedSize, string FileName);

public sealed record DownloadProgress(string Id, long Received, long? Total, double BytesPerSecond)
{
    /// <summary>
    /// Percent is null when the total is unknown or zero.
    /// </summary>
    public double? Percent => Total is > 0 ? 100.0 * Received / Total.Value : null;
}

public sealed record DownloadOutcome(string Id, bool Success, string? FilePath, string? Message);

public sealed class DownloadOptions
{
    public int MaxConcurrency { get; init; } = 2;
    public int MaxRetries { get; init; } = 3;
    public long MaxFileBytes { get; init; } = 4L * 1024 * 1024 * 1024; // hard cap per download
    /// <summary>Bytes per second; <c>null</c> = no limit (real throttling: the transfer loop delays itself so
    /// the cap holds on a per-window basis).</summary>
    public long? BandwidthLimitBytesPerSecond { get; init; }
    public bool AllowLoopbackHttpForTesting { get; init; } // tests against a local server only
}

/// <summary>Secure downloader for driver packages: HTTPS-only, resumable with HTTP Range (survives closing
/// the app), SHA-256 + size verification before anything reaches the quarantine "verified" folder, bounded
/// retries with backoff, cancellation, a concurrency limit and an optional bandwidth throttle.</summary>
public sealed class SecureDownloadEngine
{
    private readonly HttpClient _http;
    private readonly DownloadOptions _options;
    private readonly string _workDir;     // .part files live here while downloading
    private readonly string _quarantineDir; // verified files are moved here
    private readonly SemaphoreSlim _slots;

    public SecureDownloadEngine(HttpClient http, string rootDirectory, DownloadOptions? options = null)
    {
        _http = http;
        _options = options ?? new DownloadOptions();
        _workDir = Path.Combine(rootDirectory, "partial");
        _quarantineDir = Path.Combine(rootDirectory, "verified");
        Directory.CreateDirectory(_workDir);
        Directory.CreateDirectory(_quarantineDir);
        // At least one slot is kept even when MaxConcurrency is zero or negative.
        _slots = new SemaphoreSlim(Math.Max(1, _options.MaxConcurrency));
    }

    public string VerifiedDirectory => _quarantineDir;

    /// <summary>HTTPS only (HTTP allowed only for loopback in tests); no embedded credentials.</summary>
    public bool IsUrlAllowed(Uri url)
    {
        return (url.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(url.UserInfo))
            || (_options.AllowLoopbackHttpForTesting && url.Scheme == Uri.UriSchemeHttp && url.IsLoopback);
    }

    public async Task<DownloadOutcome> DownloadAsync(DownloadRequest req, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        if (!IsUrlAllowed(req.Url))
            return new DownloadOutcome(req.Id, false, null, "Solo se permiten descargas HTTPS.");
        if (!HashGuard.IsValidSha256Hex(req.ExpectedSha256))
            return new DownloadOutcome(req.Id, false, null, "El paquete no tiene un hash SHA-256 verificable.");
        // A null or non-positive expected size skips this check and the size check after download.
        if (req.ExpectedSize is > 0 && req.ExpectedSize > _options.MaxFileBytes)
            return new DownloadOutcome(req.Id, false, null, "El paquete supera el tamaño máximo permitido.");

        // Sanitize the destination file name (no traversal, safe characters).
        var safeName = Path.GetFileName(req.FileName);
        // Comparing with GetFileName rejects any name that carries a directory part.
        if (string.IsNullOrWhiteSpace(safeName) || safeName != req.FileName || safeName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return new DownloadOutcome(req.Id, false, null, "Nombre de archivo no válido.");
        // The Id becomes part of both the part-file path and the verified folder path, so it is
        // checked before either is built.
        if (!InputValidation.IsIdentifier(req.Id))
            return new DownloadOutcome(req.Id, false, null, "Identificador de descarga no válido.");

        // The slot is taken before the try, so the finally releases only a slot that was acquired.
        // Cancellation while waiting here surfaces as an exception, not as an outcome.
        await _slots.WaitAsync(ct).ConfigureAwait(false);
        var partPath = Path.Combine(_workDir, req.Id + ".part");
        try
        {
            // Retry loop with exponential backoff on transient failures (resume keeps what's already downloaded).
            Exception? last = null;
            for (var attempt = 1; attempt <= _options.MaxRetries; attempt++)
            {
                try
                {
                    await TransferAsync(req, partPath, progress, ct).ConfigureAwait(false);
                    last = null;
                    break;
                }
                catch (Exception e) when ((e is HttpRequestException or IOException) && !ct.IsCancellationRequested)
                {
                    last = e;
                    if (attempt < _options.MaxRetries)
                        await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), ct).ConfigureAwait(false);
                }
            }
            if (last is not null)
                return new DownloadOutcome(req.Id, false, null, $"Descarga fallida tras {_options.MaxRetries} intentos: {last.Message}");

            // ----- Integrity verification -----
            var actualSize = new FileInfo(partPath).Length;
            if (req.ExpectedSize is > 0 && actualSize != req.ExpectedSize)
            {
                File.Delete(partPath);
                return new DownloadOutcome(req.Id, false, null, $"Tamaño incorrecto ({actualSize} bytes, se esperaban {req.ExpectedSize}). Archivo descartado.");
            }
            if (!await HashGuard.VerifyFileAsync(partPath, req.ExpectedSha256, ct).ConfigureAwait(false))
            {
                File.Delete(partPath);
                return new DownloadOutcome(req.Id, false, null, "El hash SHA-256 no coincide: paquete manipulado o corrupto. Archivo descartado.");
            }

            // ----- Quarantine: only hash-verified files are moved into the "verified" store -----
            var destDir = Path.Combine(_quarantineDir, req.Id);
            Directory.CreateDirectory(destDir);
            var destPath = Path.Combine(destDir, safeName);
            // The file is moved only after the size and hash checks pass. An earlier verified copy
            // with the same Id and name is replaced.
            File.Move(partPath, destPath, overwrite: true);
            return new DownloadOutcome(req.Id, true, destPath, "Descarga verificada (tamaño y SHA-256).");
        }
        catch (OperationCanceledException)
        {
            return new DownloadOutcome(req.Id, false, null, "Descarga cancelada. El progreso parcial se conserva para reanudar.");
        }
        finally { _slots.Release(); }
    }

    // One (possibly resumed) transfer of the file into the .part file.
    private async Task TransferAsync(DownloadRequest req, string partPath, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
        using var msg = new HttpRequestMessage(HttpMethod.Get, req.Url);
        if (existing > 0) msg.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);
        using var resp = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // Final URL after redirects must also be HTTPS (no downgrade via an open redirect).
        var finalUrl = resp.RequestMessage?.RequestUri;
        // This runs after the headers arrive but before any body bytes are written to the part
        // file.
        if (finalUrl is not null && !IsUrlAllowed(finalUrl))
            throw new HttpRequestException("Redirección a un destino no permitido.");

        FileMode mode;
        if (existing > 0 && resp.StatusCode == System.Net.HttpStatusCode.PartialContent)
        {
            mode = FileMode.Append; // the server honored the resume
        }
        else
        {
            // A 416 reply with the expected size equal to the bytes on disk means the part file is
            // already complete, so it is left as is. Without a known size, the 416 goes on to
            // EnsureSuccessStatusCode, and the HttpRequestException it throws is retried.
            if (resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && req.ExpectedSize == existing)
                return; // already complete
            resp.EnsureSuccessStatusCode();
            // The server ignored the Range header and is sending the whole file, so counting
            // restarts at zero and Create truncates the old part file.
            existing = 0;
            mode = FileMode.Create; // full download
        }

        // On a 206 reply, Content-Length covers only the remainder. For example, 30 MB on disk
        // plus a Content-Length of 70 MB gives a total of 100 MB.
        var total = resp.Content.Headers.ContentLength is { } cl ? cl + existing : req.ExpectedSize;
        if (total > _options.MaxFileBytes)
            throw new IOException("El servidor anuncia un tamaño superior al permitido.");

        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var dst = new FileStream(partPath, mode, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        var buffer = new byte[64 * 1024];
        var received = existing;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long windowBytes = 0;
        int n;
        while ((n = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // Hard guard: never accept more bytes than expected (hostile server streaming endlessly).
            // It runs before the write, so the part file never holds more than expected.
            if (received + n > _options.MaxFileBytes || (req.ExpectedSize is > 0 && received + n > req.ExpectedSize))
                throw new IOException("Se recibieron más datos de los esperados.");
            await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            received += n;
            windowBytes += n;
            // Real throttling: if this window went faster than the cap, wait off the remainder.
            if (_options.BandwidthLimitBytesPerSecond is > 0)
            {
                // The stopwatch starts once per transfer, so this compares the whole-transfer
                // average with the cap. For example, at 1,000,000 B/s, 2,000,000 bytes should take
                // 2000 ms, so at 1200 ms elapsed it waits 800 ms.
                var waitMs = windowBytes * 1000d / _options.BandwidthLimitBytesPerSecond.Value - sw.Elapsed.TotalMilliseconds;
                // Waits of 5 ms or less are skipped.
                if (waitMs > 5)
                    await Task.Delay(TimeSpan.FromMilliseconds(waitMs), ct).ConfigureAwait(false);
            }
            // The 1 ms floor avoids dividing by zero on the first chunk.
            var seconds = Math.Max(0.001, sw.Elapsed.TotalSeconds);
            // The speed counts only bytes from this transfer, not the resumed ones already on
            // disk.
            progress?.Report(new DownloadProgress(req.Id, received, total, windowBytes / seconds));
        }
    }

    /// <summary>Deletes .part files left from abandoned downloads (closing the app keeps them for resume,
    /// but stale partials should not accumulate forever).</summary>
    public int CleanupPartials(TimeSpan olderThan)
    {
        var removed = 0;
        foreach (var f in Directory.EnumerateFiles(_workDir, "*.part"))
        {
            // Both times are UTC, so the age does not depend on the local time zone.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > olderThan)
            {
                File.Delete(f);
                removed++;
            }
        }
        return removed;
    }
}
