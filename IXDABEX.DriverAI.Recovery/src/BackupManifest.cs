/*
 * Records a driver backup folder's files in a JSON manifest kept inside that folder, with each
 * file's relative path, SHA-256 hash and size, and later checks the folder against it. CreateAsync
 * walks the folder and builds the record, WriteAsync saves it beside the files, and ReadAsync
 * loads it back. VerifyAsync checks each listed entry against the disk and then reports files on
 * disk that the manifest does not list. The manifest file itself is left out of the listing, so
 * writing it after creation does not change the file set.
 */
using System.Text;
using System.Text.Json;
using IXDABEX.DriverAI.Core.Data;

namespace IXDABEX.DriverAI.Recovery;

public sealed record BackupManifestFile(string Path, string Sha256, long Size);

public sealed record BackupManifest
{
    public const string FileName = "ixdabex-backup-manifest.json";
    public int SchemaVersion { get; init; } = 1;
    public required string BackupId { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required string Kind { get; init; }
    public string? DeviceInstanceId { get; init; }
    public string? PublishedInf { get; init; }
    public string? DriverVersion { get; init; }
    public string Description { get; init; } = "Copia de controladores (no es una copia completa del sistema).";
    public IReadOnlyList<BackupManifestFile> Files { get; init; } = Array.Empty<BackupManifestFile>();

    public static async Task<BackupManifest> CreateAsync(string backupId, string kind, string folder,
        string? device, string? inf, string? version, CancellationToken ct)
    {
        var files = new List<BackupManifestFile>();
        // Files whose path ends with the manifest name are skipped, so an earlier manifest is not
        // hashed into the new one.
        foreach (var f in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(FileName, StringComparison.OrdinalIgnoreCase)))
        {
            ct.ThrowIfCancellationRequested();
            // Paths are stored relative and with forward slashes, e.g. "x64\a.sys" becomes
            // "x64/a.sys", the same form VerifyAsync builds when looking for undeclared files.
            files.Add(new BackupManifestFile(Path.GetRelativePath(folder, f).Replace('\\', '/'),
                await Security.HashGuard.ComputeSha256Async(f, ct).ConfigureAwait(false), new FileInfo(f).Length));
        }
        return new BackupManifest { BackupId = backupId, CreatedAt = DateTimeOffset.UtcNow, Kind = kind, DeviceInstanceId = device, PublishedInf = inf, DriverVersion = version, Files = files };
    }

    public async Task<string> WriteAsync(string folder, CancellationToken ct)
    {
        var path = Path.Combine(folder, FileName);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions(Json.Options) { WriteIndented = true });
        await File.WriteAllTextAsync(path, json, ct).ConfigureAwait(false);
        // The returned hash is computed from the UTF-8 bytes of the JSON text just written, not
        // from the file read back.
        return Security.HashGuard.ComputeSha256(Encoding.UTF8.GetBytes(json));
    }

    public static async Task<BackupManifest?> ReadAsync(string folder, CancellationToken ct = default)
    {
        var path = Path.Combine(folder, FileName);
        const long maxManifestBytes = 10L * 1024 * 1024;
        // A missing manifest, or one over 10 MiB, yields null instead of an exception.
        if (!File.Exists(path) || new FileInfo(path).Length > maxManifestBytes) return null;
        return JsonSerializer.Deserialize<BackupManifest>(await File.ReadAllTextAsync(path, ct).ConfigureAwait(false), Json.Options);
    }

    public async Task<(bool Valid, IReadOnlyList<string> Problems)> VerifyAsync(string folder, CancellationToken ct = default)
    {
        var problems = new List<string>();
        // The trailing separator gives the root form passed to ResolveSafePath; a listed path it
        // rejects with InvalidDataException is reported and never opened.
        var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        foreach (var file in Files)
        {
            string p;
            try { p = Security.SafeArchiveExtractor.ResolveSafePath(root, file.Path); }
            catch (InvalidDataException) { problems.Add("Ruta no válida en manifiesto: " + file.Path); continue; }
            if (!File.Exists(p)) { problems.Add("Falta: " + file.Path); continue; }
            // The size check runs before hashing, so a file of the wrong length is reported
            // without being hashed; each listed file adds at most one problem.
            if (new FileInfo(p).Length != file.Size) { problems.Add("Tamaño distinto: " + file.Path); continue; }
            if (!Security.HashGuard.FixedTimeEqualsHex(await Security.HashGuard.ComputeSha256Async(p, ct).ConfigureAwait(false), file.Sha256)) problems.Add("Hash distinto: " + file.Path);
        }
        // The set ignores case, so "A.sys" on disk matches a manifest entry "a.sys".
        var declared = Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/')).Where(p => !p.Equals(FileName, StringComparison.OrdinalIgnoreCase) && !declared.Contains(p)))
            problems.Add("Archivo no declarado: " + f);
        // Valid is true only when no problem was recorded; an empty manifest over an empty folder
        // counts as valid.
        return (problems.Count == 0, problems);
    }
}
