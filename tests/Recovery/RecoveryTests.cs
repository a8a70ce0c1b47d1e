/*
 * Tests driver backups end to end, with a SQLite audit log, a backup repository and PnpUtil driven
 * through SafeProcessRunner after PnpStub.OnPath() is called. They cover four steps: creating a
 * backup with a manifest of file hashes and sizes, verifying it against tampering, restoring only
 * verified backups, and exporting and importing zips into a second, independent store. Each test
 * instance uses a fresh temporary directory, with its own database and backups root per named
 * store.
 */
using System.IO.Compression;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Recovery;
using IXDABEX.DriverAI.Security;
using IXDABEX.DriverAI.Tests.DriverEngine;

namespace IXDABEX.DriverAI.Tests.Recovery;

public sealed class RecoveryTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ixdabex-rec-").FullName;
    private readonly SqliteAuditLog _audit;
    private readonly BackupRepository _repo;
    private readonly DriverBackupService _backups;

    public RecoveryTests()
    {
        // This runs before any service is built. The backup contents asserted below, four files
        // under oem1 and oem2, come from the PnpUtil these services run.
        PnpStub.OnPath();
        (_audit, _repo, _backups) = Service("a");
    }

    public void Dispose()
    {
        // Pooled SQLite connections are released before the directory is deleted, so the database
        // files are no longer held open.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Each name gets its own database and backups root. A second name acts as another machine for
    /// the import test.
    /// </summary>
    private (SqliteAuditLog, BackupRepository, DriverBackupService) Service(string name)
    {
        var db = IxdabexDatabase.ForFile(Path.Combine(_dir, name, "t.db"));
        db.Migrate();
        var audit = new SqliteAuditLog(db);
        var repo = new BackupRepository(db);
        return (audit, repo, new DriverBackupService(new PnpUtil(new SafeProcessRunner()), repo, audit, Path.Combine(_dir, name, "Backups")));
    }

    private string BackupDir(string id) => Path.Combine(_backups.Root, id);

    [Fact]
    public async Task Backup_of_all_drivers_is_verified_and_a_tampered_file_is_found()
    {
        var (ok, id, detail) = await _backups.BackupAllAsync(default);

        Assert.True(ok, detail);
        // The detail reports the file count, and the stored record is already marked verified when
        // the backup completes.
        Assert.Contains("4 archivos", detail);
        var record = Assert.Single(_repo.List());
        Assert.Equal((id, "drivers", 4), (record.Id, record.Kind, record.FileCount));
        Assert.NotNull(record.VerifiedAt);
        Assert.True(File.Exists(Path.Combine(BackupDir(id!), "oem2", "ixsamplenet.inf")));
        Assert.True((await _backups.VerifyAsync(id!, default)).ok);

        // Three distinct tampering kinds follow: an appended byte changes the size, a deleted file
        // goes missing, and an added file is undeclared.
        await File.AppendAllTextAsync(Path.Combine(BackupDir(id!), "oem1", "ixsampleaudio.cat"), "x");
        File.Delete(Path.Combine(BackupDir(id!), "oem2", "ixsamplenet.cat"));
        await File.WriteAllTextAsync(Path.Combine(BackupDir(id!), "extra.inf"), "x");

        var (valid, problems) = await _backups.VerifyAsync(id!, default);
        Assert.False(valid);
        // The problems are sorted before comparing, so the test does not depend on the order in
        // which they are found.
        Assert.Equal(["Archivo no declarado: extra.inf", "Falta: oem2/ixsamplenet.cat", "Tamaño distinto: oem1/ixsampleaudio.cat"], problems.Order());
        // Restore verifies first and refuses a backup that fails.
        var restore = await _backups.RestoreAsync(id!, default);
        Assert.False(restore.Success);
        Assert.Contains("verificación de integridad", restore.Message);
    }

    [Fact]
    public async Task Hash_change_at_the_same_size_and_a_manifest_from_another_backup_are_refused()
    {
        var (_, first, _) = await _backups.BackupAllAsync(default);
        var (_, second, _) = await _backups.BackupAllAsync(default);
        var inf = Path.Combine(BackupDir(first!), "oem1", "ixsampleaudio.inf");
        var text = await File.ReadAllTextAsync(inf);
        // 'MEDIA' and 'media' have the same length, so the size check passes and only the hash
        // reveals the change.
        await File.WriteAllTextAsync(inf, text.Replace("MEDIA", "media"));
        Assert.Equal(["Hash distinto: oem1/ixsampleaudio.inf"], (await _backups.VerifyAsync(first!, default)).problems);

        // A manifest that is valid but belongs to another backup is rejected as not matching this
        // backup's id.
        File.Copy(Path.Combine(BackupDir(first!), BackupManifest.FileName), Path.Combine(BackupDir(second!), BackupManifest.FileName), overwrite: true);
        Assert.Equal(["El manifiesto no corresponde a este respaldo."], (await _backups.VerifyAsync(second!, default)).problems);
        // An id containing a parent-directory segment is rejected with an exception, not a problem
        // list.
        await Assert.ThrowsAsync<ArgumentException>(() => _backups.VerifyAsync("../" + second, default));
    }

    [Fact]
    public async Task Verified_backup_is_restored_through_pnputil()
    {
        var (_, id, _) = await _backups.BackupAllAsync(default);

        var r = await _backups.RestoreAsync(id!, default);

        Assert.True(r.Success, r.Message);
        Assert.Equal("Controladores restaurados desde el respaldo.", r.Message);
        // A successful restore is audited with the backup id as the target.
        Assert.Contains(await _audit.ReadRecentAsync(10), e => e.Action == "backup.restore" && e.Result == "ok" && e.Target == id);
    }

    private static DeviceInfo Device(string? inf) => new()
    {
        InstanceId = @"PCI\VEN_8086&DEV_2725\3&11583659&0&A3",
        Name = "Wi-Fi",
        Driver = inf is null ? null : new InstalledDriver { InfName = inf, Version = "22.250.1.2", Provider = "IXDABEX" },
    };

    /// <summary>
    /// An oem-named inf is exported and verified. An inf without that prefix is refused as a
    /// built-in Windows driver. A failing export reports the PnPUtil exit code. A device with no
    /// driver is refused. Only the success case stores a record.
    /// </summary>
    [Theory]
    [InlineData("oem2.inf", true, true, "creado y verificado (2 archivos)")]
    [InlineData("netwtw08.inf", true, false, "controlador integrado de Windows")]
    [InlineData("oem77.inf", false, false, "PnPUtil terminó con código 2")]
    [InlineData(null, false, false, "no tiene un controlador instalado")]
    public async Task Device_backup_exports_third_party_packages_only(string? inf, bool ok, bool hasId, string detail)
    {
        var r = await _backups.BackupDeviceDriverAsync(Device(inf), default);

        Assert.Equal((ok, hasId), (r.ok, r.backupId is not null));
        Assert.Contains(detail, r.detail);
        Assert.Equal(hasId ? 1 : 0, _repo.List().Count);
        // The manifest records the device driver's version.
        if (hasId) Assert.Equal("22.250.1.2", (await BackupManifest.ReadAsync(BackupDir(r.backupId!), default))!.DriverVersion);
    }

    [Fact]
    public async Task Exported_backup_zip_is_imported_and_verified_elsewhere()
    {
        var (_, id, _) = await _backups.BackupAllAsync(default);
        var zip = Path.Combine(_dir, "backup.zip");
        Assert.True((await _backups.ExportAsync(id!, zip, default)).Success);
        // Exporting again to an existing path fails.
        Assert.False((await _backups.ExportAsync(id!, zip, default)).Success);

        var (_, otherRepo, other) = Service("b");
        var imported = await other.ImportAsync(zip, default);

        Assert.True(imported.Success, imported.Message);
        var record = Assert.Single(otherRepo.List());
        // An imported record keeps the original id, has no manifest hash, and is noted as
        // imported.
        Assert.Equal((id, null, "importado"), (record.Id, record.ManifestSha256, record.Note));
        Assert.True((await other.VerifyAsync(id!, default)).ok);
        // Importing the same id twice is refused. The .import-* staging directories are removed
        // either way.
        Assert.Contains("Ya existe", (await other.ImportAsync(zip, default)).Message);
        Assert.Empty(Directory.EnumerateDirectories(other.Root, ".import-*"));
    }

    [Theory]
    [InlineData("tampered", "no supera la verificación")]
    [InlineData("no-manifest", "Manifiesto ausente")]
    [InlineData("bad-id", "identificador no válido")]
    [InlineData("traversal", "Archivo rechazado")]
    public async Task Import_refuses_archives_that_do_not_verify(string kind, string message)
    {
        var (_, id, _) = await _backups.BackupAllAsync(default);
        var zip = Path.Combine(_dir, "backup.zip");
        await _backups.ExportAsync(id!, zip, default);
        // The exported zip is edited in place to produce one broken archive per case.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            void Replace(string name, string content)
            {
                z.GetEntry(name)?.Delete();
                using var w = new StreamWriter(z.CreateEntry(name).Open());
                w.Write(content);
            }
            string manifest;
            using (var reader = new StreamReader(z.GetEntry(BackupManifest.FileName)!.Open())) manifest = reader.ReadToEnd();
            switch (kind)
            {
                case "tampered": Replace("oem1/ixsampleaudio.inf", "changed"); break;
                case "no-manifest": z.GetEntry(BackupManifest.FileName)!.Delete(); break;
                case "bad-id": Replace(BackupManifest.FileName, manifest.Replace(id!, "../escape")); break;
                // An entry whose name climbs out of the archive root must be rejected without
                // being written outside the backups root.
                case "traversal": Replace("../outside.inf", "x"); break;
            }
        }

        var r = await _backups.ImportAsync(zip, default);

        Assert.False(r.Success);
        Assert.Contains(message, r.Message);
        // A failed import adds no record and leaves no staging directory.
        Assert.Single(_repo.List());
        Assert.False(File.Exists(Path.Combine(_backups.Root, "outside.inf")));
        Assert.Empty(Directory.EnumerateDirectories(_backups.Root, ".import-*"));
    }

    [Fact]
    public void Restore_points_are_not_available_off_windows()
    {
        // The assertions apply only off Windows, so on Windows the test returns early and passes.
        if (OperatingSystem.IsWindows()) return;
        var service = new RestorePointService();

        var r = service.Create("IXDABEX test");

        Assert.False(r.Success);
        Assert.Equal("not_available", r.Code);
        Assert.False(service.IsSupported);
        Assert.Null(service.IsSystemProtectionEnabled());
        Assert.Empty(service.List());
    }
}
