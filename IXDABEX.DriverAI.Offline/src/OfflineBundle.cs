/*
 * Packs hash-checked driver packages and a JSON manifest into an uncompressed zip, and later
 * extracts such a zip and checks it again before its contents are used. CreateAsync stages each
 * package as packages/{Id}.zip in a temporary folder. It then writes a manifest giving each file's
 * path, SHA-256, size and candidate, and zips the folder. ValidateAsync extracts into a fresh
 * subfolder of workDir and requires a version 1 manifest. Every listed file must match its size,
 * its hash and a declared candidate, and no unlisted file may be present.
 */
using IXDABEX.DriverAI.Core.Models;
using System.IO.Compression;
using System.Text.Json;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Offline;

/// <summary>Entry in an offline bundle manifest.</summary>
public sealed record BundleEntry(string Path, string Sha256, long Size, string CandidateId);

/// <summary>Bundle manifest: every file has SHA-256, size and driver candidate.</summary>
public sealed record OfflineBundleManifest
{
    /// <summary>
    /// Defaults to 1 when absent from JSON, matching the only manifest schema version ValidateAsync
    /// accepts.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public required string BundleId { get; init; }
    public required string ForInventoryId { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public IReadOnlyList<DriverCandidate> Candidates { get; init; } = [];
    public IReadOnlyList<BundleEntry> Files { get; init; } = [];

    public const string FileName = "ixdabex-offline-manifest.json";
}

public static class OfflineBundle
{
    /// No sobrescribe un paquete existente; valida cada paquete antes de añadirlo.
    public static async Task<string> CreateAsync(string inventoryId,
        IReadOnlyList<(DriverCandidate Candidate, string File)> packages,
        string outputZip, CancellationToken ct = default)
    {
        // This check runs before any staging, so an existing bundle is never touched and no
        // temporary work is done for a call that cannot succeed.
        if (File.Exists(outputZip)) throw new IOException("El archivo de destino ya existe; no se sobrescribe.");
        var entries = new List<BundleEntry>();
        // Each call gets its own GUID-named staging folder, so concurrent calls never mix files;
        // the finally block deletes it whether zipping succeeds or throws.
        var tmp = Path.Combine(Path.GetTempPath(), "ixdabex-bundle-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(tmp, "packages"));
        try
        {
            foreach (var (c, file) in packages)
            {
                // The catalog hash must be well-formed hex and must match the file before the file
                // is copied; the same hash goes into the manifest, and ValidateAsync checks it
                // again after extraction.
                if (!HashGuard.IsValidSha256Hex(c.Sha256) || !await HashGuard.VerifyFileAsync(file, c.Sha256, ct).ConfigureAwait(false))
                    throw new InvalidDataException($"El paquete {c.Id} no coincide con su hash del catálogo.");
                // The id becomes part of the archive path on the next line. If two candidates
                // share an Id they map to the same destination, and File.Copy without overwrite
                // then throws.
                if (!InputValidation.IsCatalogId(c.Id)) throw new InvalidDataException("Identificador de candidato no válido.");
                var dest = $"packages/{c.Id}.zip";
                File.Copy(file, Path.Combine(tmp, dest.Replace('/', Path.DirectorySeparatorChar)));
                // The size comes from the source file, and ValidateAsync compares it with the
                // extracted copy.
                entries.Add(new BundleEntry(dest, c.Sha256, new FileInfo(file).Length, c.Id));
            }
            var manifest = new OfflineBundleManifest
            {
                BundleId = "bundle-" + Guid.NewGuid().ToString("N")[..12],
                ForInventoryId = inventoryId,
                CreatedAt = DateTimeOffset.UtcNow,
                Candidates = packages.Select(p => p.Candidate).ToList(),
                Files = entries,
            };
            await File.WriteAllTextAsync(Path.Combine(tmp, OfflineBundleManifest.FileName),
                JsonSerializer.Serialize(manifest, Json.Options), ct).ConfigureAwait(false);
            // Sin compresión: los paquetes ya van comprimidos y conserva los tamaños reales.
            ZipFile.CreateFromDirectory(tmp, outputZip, CompressionLevel.NoCompression, false);
            return manifest.BundleId;
        }
        finally { Directory.Delete(tmp, recursive: true); }
    }

    public static async Task<(OfflineBundleManifest? Manifest, string Dir, string? Error)> ValidateAsync(string zipPath,
        string workDir, CancellationToken ct = default)
    {
        // A GUID-named subfolder keeps each validation separate from earlier ones in the same
        // workDir.
        var dest = Path.Combine(workDir, "bundle-" + Guid.NewGuid().ToString("N"));
        // A rejected bundle's extracted files are removed here, since its Dir is null.
        (OfflineBundleManifest?, string, string?) Reject(string error)
        {
            if (Directory.Exists(dest)) Directory.Delete(dest, recursive: true);
            return (null, null!, error);
        }
        // Only InvalidDataException from extraction becomes a rejection; any other exception
        // propagates to the caller.
        try { SafeArchiveExtractor.Extract(zipPath, dest, new ExtractionLimits(500, 4096L * 1024 * 1024, 2048L * 1024 * 1024, 50)); }
        catch (InvalidDataException ex) { return Reject("Paquete rechazado: " + ex.Message); }

        var manifestFile = Path.Combine(dest, OfflineBundleManifest.FileName);
        if (!File.Exists(manifestFile)) return Reject("Falta el manifiesto del paquete.");
        OfflineBundleManifest? m;
        try { m = JsonSerializer.Deserialize<OfflineBundleManifest>(await File.ReadAllTextAsync(manifestFile, ct).ConfigureAwait(false), Json.Options); }
        catch (JsonException) { return Reject("Manifiesto no válido."); }
        // Deserialize returns null when the file holds the JSON literal null, and that case is
        // rejected together with any other schema version.
        if (m is null || m.SchemaVersion != 1) return Reject("Versión de manifiesto no admitida.");
        // Every manifest path is resolved against this full path, which ends in a separator.
        var root = Path.GetFullPath(dest) + Path.DirectorySeparatorChar;
        foreach (var e in m.Files)
        {
            string path;
            try { path = SafeArchiveExtractor.ResolveSafePath(root, e.Path); }
            catch (InvalidDataException) { return Reject("Ruta no válida: " + e.Path); }
            // The cheap existence and length checks run first, so a file of the wrong size is
            // rejected without being hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != e.Size)
                return Reject("Archivo ausente o con tamaño distinto: " + e.Path);
            if (!await HashGuard.VerifyFileAsync(path, e.Sha256, ct).ConfigureAwait(false))
                return Reject("Hash distinto: " + e.Path);
            // Los archivos del paquete deben corresponder a candidatos declarados, no a anexos colados.
            var declared = m.Candidates.FirstOrDefault(c => c.Id == e.CandidateId);
            // Hex case is ignored when hashes are compared. If several candidates share an Id,
            // only the first is compared.
            if (declared is null || !string.Equals(declared.Sha256, e.Sha256, StringComparison.OrdinalIgnoreCase))
                return Reject("El archivo " + e.Path + " no corresponde a un candidato declarado.");
        }
        // Ningún archivo fuera del manifiesto: nada cae entre fronteras de confianza distintas.
        var declaredPaths = new HashSet<string>(m.Files.Select(f => f.Path).Append(OfflineBundleManifest.FileName), StringComparer.OrdinalIgnoreCase);
        // Relative paths use forward slashes here, so packages\abc.zip becomes packages/abc.zip.
        // This matches the form CreateAsync writes, and the set lookup ignores case.
        var stray = Directory.EnumerateFiles(dest, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(dest, f).Replace('\\', '/')).FirstOrDefault(p => !declaredPaths.Contains(p));
        if (stray is not null) return Reject("Archivo no declarado en el paquete: " + stray);
        // Dir is null on every error return, whose extracted files are removed; only success
        // hands back the extracted folder.
        return (m, dest, null);
    }
}
