/*
 * Tests the SQLite layer and the pipe framing against a throwaway database in a fresh temporary
 * folder for each test instance. The constructor creates and migrates the database. Dispose clears
 * the SQLite connection pools before deleting the folder, because pooled connections can keep the
 * file open. The tests cover repeated migration, settings persistence and change notification, the
 * scan, backup, install-job and audit repositories, and framed reads and writes with valid and
 * malformed input.
 */
using System.Text.Json.Nodes;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Ipc;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Core.Settings;

namespace IXDABEX.DriverAI.Tests.Core;

public sealed class DataAndPipeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ixdabex-core-").FullName;
    private readonly IxdabexDatabase _db;

    public DataAndPipeTests()
    {
        _db = IxdabexDatabase.ForFile(Path.Combine(_dir, "t.db"));
        _db.Migrate();
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Migrate_is_idempotent_and_settings_round_trip()
    {
        // The constructor has already migrated once, so this second call is expected to return 0.
        Assert.Equal(0, _db.Migrate());
        Assert.Contains("InstallJobs", _db.ListTables());

        var store = new SqliteSettingsStore(_db);
        // A fresh store loads the default language "es" before anything has been saved.
        Assert.Equal("es", store.Load().Language);
        AppSettings? changed = null;
        // The handler keeps the settings passed with Changed, so the later assertion checks that
        // Save raises the event with the saved values.
        store.Changed += (_, s) => changed = s;
        var settings = store.Load();
        settings.Language = "fr";
        settings.Autopilot = AutopilotMode.Supervised;
        store.Save(settings);

        Assert.Equal("fr", changed?.Language);
        var loaded = store.Load();
        Assert.Equal("fr", loaded.Language);
        Assert.Equal(AutopilotMode.Supervised, loaded.Autopilot);
    }

    [Fact]
    public async Task Repositories_store_scans_backups_jobs_and_audit()
    {
        var scan = new ScanResult
        {
            ScanId = Guid.NewGuid(), StartedAt = DateTimeOffset.UtcNow, Outcome = ScanOutcome.CompletedClean,
            Items = [new DriverScanItem
            {
                Device = new DeviceInfo { InstanceId = "USB\\VID_1", Name = "Cámara", Category = DeviceCategory.Camera },
                BestCandidate = new DriverCandidate { Id = "local:1", Version = "2.0.0.1", Source = "Local", HardwareIds = ["USB\\VID_1"] },
            }],
        };
        var scans = new ScanRepository(_db);
        scans.Save(scan);
        Assert.Equal(scan.ScanId, scans.GetLatest()?.Id);
        var item = Assert.Single(scans.GetItems(scan.ScanId));
        Assert.Equal("2.0.0.1", item.BestCandidate?.Version);
        Assert.Equal(DeviceCategory.Camera, item.Device.Category);

        var backups = new BackupRepository(_db);
        var full = DateTimeOffset.UtcNow.AddDays(-3);
        // b2 is a day newer than b1 but has kind "device" and a device id. The assertion still
        // expects b1's time, so only the "drivers" backup counts for LastVerifiedDriverBackup.
        backups.Save(new BackupRecord("b1", full, "drivers", _dir, null, 1, 10, full, null), [("a.inf", "00", 10)]);
        backups.Save(new BackupRecord("b2", full.AddDays(1), "device", _dir, null, 1, 10, full.AddDays(1), "USB\\VID_1"), [("b.inf", "00", 10)]);
        Assert.Equal(full, backups.LastVerifiedDriverBackup());

        var jobs = new InstallJobRepository(_db);
        var id = Guid.NewGuid();
        // Both calls use the same id, and exactly one row remains. That row keeps package and
        // device from the first call and takes phase and error from the second.
        jobs.Upsert(id, "local:1", "USB\\VID_1", "Installing", "b1", null);
        jobs.Upsert(id, "other", "other", "Failed", null, "pnputil 1");
        var job = Assert.Single(jobs.List(10));
        Assert.Equal(("local:1", "USB\\VID_1", "Failed", "pnputil 1"), (job.Package, job.Device, job.Phase, job.Error));

        var audit = new SqliteAuditLog(_db);
        await audit.WriteAsync("user", "install", "USB\\VID_1", "ok");
        Assert.Equal("install", Assert.Single(await audit.ReadRecentAsync(5)).Action);
    }

    [Fact]
    public async Task Pipe_frames_round_trip_and_bad_frames_are_refused()
    {
        var ms = new MemoryStream();
        var req = new PipeRequest(Guid.NewGuid(), ServiceCommands.Ping, new JsonObject { ["x"] = 1 });
        await PipeProtocol.WriteAsync(ms, req, default);
        ms.Position = 0;
        var back = await PipeProtocol.ReadAsync<PipeRequest>(ms, default);
        Assert.Equal((req.Id, "ping", 1), (back!.Id, back.Command, (int)back.Parameters["x"]!));
        // An empty stream reads as null, which is the clean end that PipeServer's read loop relies
        // on.
        Assert.Null(await PipeProtocol.ReadAsync<PipeRequest>(new MemoryStream(), default));

        // Malformed length prefixes are refused with InvalidDataException, while a frame cut short
        // after its prefix throws EndOfStreamException.
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeProtocol.ReadAsync<PipeRequest>(new MemoryStream([0, 0, 0, 0]), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeProtocol.ReadAsync<PipeRequest>(new MemoryStream([0xFF, 0xFF, 0xFF, 0x7F]), default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => PipeProtocol.ReadAsync<PipeRequest>(new MemoryStream([10, 0, 0, 0, 1, 2]), default));
        // A string of MaxMessageBytes characters is refused on write, so the writer enforces the
        // size limit as well as the reader.
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeProtocol.WriteAsync(new MemoryStream(), new string('x', PipeProtocol.MaxMessageBytes), default));

        // The client refuses this command itself and answers with code "forbidden".
        var refused = await new IxdabexServiceClient().SendAsync("format c:", null, default);
        Assert.Equal("forbidden", refused.Code);
    }
}
