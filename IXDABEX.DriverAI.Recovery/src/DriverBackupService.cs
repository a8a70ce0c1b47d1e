/*
 * Manages driver backups on disk under one root folder, one subfolder per backup id, plus a record
 * of each backup in a repository. A backup is made when PnpUtil exports drivers into a new folder.
 * FinalizeAsync then writes a manifest of the exported files, checks the files against it and
 * saves a record and an audit entry. Restore, export and the id lookup of an import each run
 * manifest verification first. Every id-to-folder step goes through DirFor. ExportAsync zips a
 * folder without its base directory, which is the layout ImportAsync reads back.
 */
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Recovery;

/// <summary>
/// Per-backup lifecycle: create (export + manifest + verify), verify, restore,
/// portable export, import. Implements the installer's
/// <see cref="IDriverBackupProvider"/> contract.
/// </summary>
public sealed class DriverBackupService : IDriverBackupProvider
{
    /// <summary>
    /// Tool wrapper that runs the driver export and add commands; only the exit code and StdErr of
    /// its results are read here.
    /// </summary>
    private readonly PnpUtil _pnp;
    private readonly BackupRepository _repo;
    private readonly IAuditLog _audit;
    private readonly string _root;

    public DriverBackupService(PnpUtil pnp, BackupRepository repo, IAuditLog audit, string backupRoot)
    {
        _pnp = pnp;
        _repo = repo;
        _audit = audit;
        _root = backupRoot;
        // The root is created up front so every later Path.Combine(_root, id) has an existing
        // parent.
        Directory.CreateDirectory(_root);
    }

    public string Root => _root;

    /// <summary>
    /// The id is "bk-", the time formatted as yyyyMMdd-HHmmss, then the first 6 of the 32 hex
    /// digits of a GUID. That gives 3+8+1+6+1+6 = 25 characters, so two backups made in the same
    /// second still get different ids.
    /// </summary>
    public static string NewBackupId(DateTimeOffset now)
        => $"bk-{now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}";

    public async Task<(bool ok, string? backupId, string detail)> BackupAllAsync(CancellationToken ct)
    {
        var id = NewBackupId(DateTimeOffset.UtcNow);
        var dir = Path.Combine(_root, id);
        // "*" asks PnpUtil to export every driver package into the new folder.
        var export = await _pnp.ExportDriverAsync("*", dir, ct).ConfigureAwait(false);
        if (export.ExitCode != 0)
        {
            await _audit.WriteAsync("service", "backup.all", "*", "failed", export.StdErr, ct).ConfigureAwait(false);
            return (false, null, $"PnPUtil terminó con código {export.ExitCode}.");
        }
        return await FinalizeAsync(id, dir, "drivers", device: null, inf: null, version: null, ct).ConfigureAwait(false);
    }

    public async Task<(bool ok, string? backupId, string detail)> BackupDeviceDriverAsync(DeviceInfo device, CancellationToken ct)
    {
        var inf = device.Driver?.InfName;
        if (inf == null)
            return (false, null, "El dispositivo no tiene un controlador instalado que respaldar.");
        // Only "oem*" INF names get exported. Any other name returns success with a null backup
        // id, so callers must accept ok=true without an id.
        if (!inf.StartsWith("oem", StringComparison.OrdinalIgnoreCase))
            return (true, null, $"{inf} es un controlador integrado de Windows (bandeja de entrada); se conserva en el almacén de controladores y no requiere exportación.");

        var id = NewBackupId(DateTimeOffset.UtcNow);
        var dir = Path.Combine(_root, id);
        var export = await _pnp.ExportDriverAsync(inf, dir, ct).ConfigureAwait(false);
        if (export.ExitCode != 0)
            return (false, null, $"PnPUtil terminó con código {export.ExitCode}.");
        return await FinalizeAsync(id, dir, "device", device.InstanceId, inf, device.Driver?.Version, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs for both backup kinds after a successful export. If the export produced no files, it
    /// returns before anything is written or recorded.
    /// </summary>
    private async Task<(bool, string?, string)> FinalizeAsync(string id, string dir, string kind,
        string? device, string? inf, string? version, CancellationToken ct)
    {
        var manifest = await BackupManifest.CreateAsync(id, kind, dir, device, inf, version, ct).ConfigureAwait(false);
        if (manifest.Files.Count == 0)
            return (false, null, "La exportación no produjo archivos; no se registra ningún respaldo.");

        // The manifest is written to disk before VerifyAsync, so verification compares the files
        // on disk with the manifest just written.
        var manifestHash = await manifest.WriteAsync(dir, ct).ConfigureAwait(false);
        var (ok, problems) = await manifest.VerifyAsync(dir, ct).ConfigureAwait(false);
        // The record is saved even when verification fails. In that case its verified timestamp is
        // null.
        _repo.Save(new BackupRecord(id, manifest.CreatedAt, kind, dir, manifestHash, manifest.Files.Count,
            manifest.Files.Sum(f => f.Size), ok ? DateTimeOffset.UtcNow : null, device),
            manifest.Files.Select(f => (f.Path, f.Sha256, f.Size)));
        await _audit.WriteAsync("service", "backup." + kind, device ?? "*",
            ok ? "verified" : "unverified", string.Join("; ", problems), ct).ConfigureAwait(false);
        // A failed verification still returns the id, so the caller can find the unverified
        // backup.
        return ok
            ? (true, id, $"Respaldo {id} creado y verificado ({manifest.Files.Count} archivos).")
            : (false, id, "Respaldo creado pero la verificación falló: " + string.Join("; ", problems));
    }

    public async Task<(bool ok, IReadOnlyList<string> problems)> VerifyAsync(string backupId, CancellationToken ct)
    {
        // DirFor throws ArgumentException for an invalid id; this method does not catch it.
        var dir = DirFor(backupId);
        var manifest = await BackupManifest.ReadAsync(dir, ct).ConfigureAwait(false);
        if (manifest == null)
            return (false, new[] { "Manifiesto ausente o no válido." });
        // A manifest whose BackupId differs from the folder name is rejected, so one backup's
        // manifest cannot pass for another's.
        if (manifest.BackupId != backupId)
            return (false, new[] { "El manifiesto no corresponde a este respaldo." });
        return await manifest.VerifyAsync(dir, ct).ConfigureAwait(false);
    }

    public async Task<OperationResult> RestoreAsync(string backupId, CancellationToken ct)
    {
        var (ok, problems) = await VerifyAsync(backupId, ct).ConfigureAwait(false);
        if (!ok)
            return OperationResult.Fail("El respaldo no supera la verificación de integridad: " + string.Join("; ", problems));

        var dir = DirFor(backupId);
        // Every .cat file in any subfolder is checked before PnpUtil runs. The first rejected
        // signature stops the restore without installing anything.
        foreach (var cat in Directory.EnumerateFiles(dir, "*.cat", SearchOption.AllDirectories))
        {
            var sig = SignatureVerifier.Verify(cat);
            // Only Unsigned and Revoked block a restore. Every other signature state lets it
            // continue.
            if (sig.State is SignatureState.Unsigned or SignatureState.Revoked)
                return OperationResult.Fail($"Firma no válida en {Path.GetFileName(cat)}: {sig.Detail}");
        }

        var add = await _pnp.AddDriversFromFolderAsync(dir, _root, ct).ConfigureAwait(false);
        // PnpUtil.RebootRequired counts as success; only the message differs.
        var success = add.ExitCode is 0 or PnpUtil.RebootRequired;
        await _audit.WriteAsync("service", "backup.restore", backupId,
            success ? "ok" : "failed", add.StdErr, ct).ConfigureAwait(false);
        return success
            ? OperationResult.Ok(add.ExitCode == PnpUtil.RebootRequired
                ? "Controladores restaurados; reinicia para completar."
                : "Controladores restaurados desde el respaldo.")
            : OperationResult.Fail($"PnPUtil terminó con código {add.ExitCode}.");
    }

    public async Task<OperationResult> ExportAsync(string backupId, string zipPath, CancellationToken ct)
    {
        var (ok, problems) = await VerifyAsync(backupId, ct).ConfigureAwait(false);
        if (!ok)
            return OperationResult.Fail("No se exporta un respaldo no verificado: " + string.Join("; ", problems));
        // An existing target is refused rather than overwritten.
        if (File.Exists(zipPath))
            return OperationResult.Fail("El archivo de destino ya existe; no se sobrescribe.");
        // With includeBaseDirectory false, the manifest sits at the zip root, which is where
        // ImportAsync reads it from.
        System.IO.Compression.ZipFile.CreateFromDirectory(DirFor(backupId), zipPath,
            System.IO.Compression.CompressionLevel.Optimal, includeBaseDirectory: false);
        return OperationResult.Ok("Respaldo exportado a " + zipPath + ".");
    }

    public async Task<OperationResult> ImportAsync(string zipPath, CancellationToken ct)
    {
        // The temp folder sits inside _root, so the later Directory.Move stays within the same
        // root.
        var tmp = Path.Combine(_root, ".import-" + Guid.NewGuid().ToString("N"));
        try
        {
            SafeArchiveExtractor.Extract(zipPath, tmp, new ExtractionLimits(20_000, 8L << 30, 2L << 30, 200));

            var manifest = await BackupManifest.ReadAsync(tmp, ct).ConfigureAwait(false);
            // The id is checked here so a bad id gives a Fail result instead of the
            // ArgumentException that DirFor would throw.
            if (manifest == null || !InputValidation.IsIdentifier(manifest.BackupId))
                return OperationResult.Fail("Manifiesto ausente o identificador no válido.");

            var (ok, problems) = await manifest.VerifyAsync(tmp, ct).ConfigureAwait(false);
            if (!ok)
                return OperationResult.Fail("El archivo importado no supera la verificación: " + string.Join("; ", problems.Take(5)));

            var dir = DirFor(manifest.BackupId);
            if (Directory.Exists(dir))
                return OperationResult.Fail("Ya existe un respaldo con ese identificador.");
            // After the move the temp path no longer exists, so the finally block deletes only a
            // folder left behind by an earlier exit.
            Directory.Move(tmp, dir);
            // Imported records store a null manifest hash and mark the backup verified at import
            // time.
            _repo.Save(new BackupRecord(manifest.BackupId, manifest.CreatedAt, manifest.Kind, dir,
                null, manifest.Files.Count, manifest.Files.Sum(f => f.Size), DateTimeOffset.UtcNow, "importado"),
                manifest.Files.Select(f => (f.Path, f.Sha256, f.Size)));
            return OperationResult.Ok("Respaldo " + manifest.BackupId + " importado y verificado.");
        }
        catch (InvalidDataException ex)
        {
            return OperationResult.Fail("Archivo rechazado: " + ex.Message);
        }
        finally
        {
            if (Directory.Exists(tmp))
                Directory.Delete(tmp, recursive: true);
        }
    }

    private string DirFor(string backupId)
    {
        // Every backup id is checked with InputValidation.IsIdentifier before it is joined to the
        // root.
        if (!InputValidation.IsIdentifier(backupId))
            throw new ArgumentException("Identificador de respaldo no válido.", nameof(backupId));
        return Path.Combine(_root, backupId);
    }
}
