/*
 * Runs catalog repair procedures through RepairExecutor against a per-test SQLite audit database
 * and a recording host, then checks results, logs and audit trail. The constructor migrates the
 * database before building the audit log and executor. Dispose releases pooled connections before
 * deleting the folder. Host records each host action and can be told to fail restore points, which
 * drives the failure path. Static Validate is tested on its own for registration, parameter
 * allowlists and required parameters.
 */
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Diagnostics.Repair;
using IXDABEX.DriverAI.Security;
using IXDABEX.DriverAI.Tests.DriverEngine;

namespace IXDABEX.DriverAI.Tests.Diagnostics;

public sealed class RepairExecutorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder and an empty audit
    /// database, and AuditActions sees only that test's entries.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ixdabex-repair-").FullName;
    private readonly SqliteAuditLog _audit;
    private readonly Host _host = new();
    private readonly RepairExecutor _executor;

    public RepairExecutorTests()
    {
        var db = IxdabexDatabase.ForFile(Path.Combine(_dir, "audit.db"));
        db.Migrate();
        _audit = new SqliteAuditLog(db);
        _executor = new RepairExecutor(new SafeProcessRunner(), _audit, _host);
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open; clearing them first lets the
        // recursive delete succeed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Records each call as a prefixed string and always reports success, except for restore points
    /// once RestorePointOk is set to false.
    /// </summary>
    private sealed class Host : IRepairHostActions
    {
        public List<string> Calls { get; } = [];
        public bool RestorePointOk { get; set; } = true;

        public Task<(bool ok, string msg)> CreateRestorePointAsync(string description, CancellationToken ct)
        {
            Calls.Add("restore-point:" + description);
            return Task.FromResult((RestorePointOk, RestorePointOk ? "Punto creado" : "Protección del sistema desactivada"));
        }

        public Task<(bool ok, string msg)> RestoreBackupAsync(string backupId, CancellationToken ct)
        {
            Calls.Add("restore:" + backupId);
            return Task.FromResult((true, "Respaldo restaurado"));
        }

        public Task<(bool ok, string msg)> BackupAllAsync(CancellationToken ct)
        {
            Calls.Add("backup-all");
            return Task.FromResult((true, "Respaldo creado"));
        }
    }

    private static readonly Dictionary<string, string> NoParameters = [];

    /// <summary>
    /// Reads up to 50 entries and orders them by id to restore write order; each renders as
    /// action:result, e.g. repair.start:started.
    /// </summary>
    private async Task<List<string>> AuditActions() =>
        (await _audit.ReadRecentAsync(50)).OrderBy(e => e.Id).Select(e => $"{e.Action}:{e.Result}").ToList();

    [Fact]
    public async Task Scan_hardware_runs_pnputil_and_is_audited()
    {
        PnpStub.OnPath();

        var result = await _executor.ExecuteAsync(RepairCatalog.Find("pnp-scan-hardware")!, NoParameters, "tester", default);

        Assert.True(result.Success);
        Assert.False(result.RestartRequired);
        // Log[0] records the ScanHardwareChanges run with its success mark and exit code 0.
        Assert.StartsWith("✔ ScanHardwareChanges", result.Log[0]);
        Assert.Contains("código 0", result.Log[0]);
        // No objective check exists for a rescan, so the verification stays manual.
        Assert.Null(result.Verified);
        Assert.StartsWith("Comprobación posterior manual", result.Log[^1]);
        Assert.Equal(["repair.start:started", "repair.done:ok"], await AuditActions());
    }

    [Fact]
    public async Task Validate_refuses_copies_unknown_procedures_and_bad_parameters()
    {
        var scan = RepairCatalog.Find("pnp-scan-hardware")!;
        var restart = RepairCatalog.Find("pnp-restart-device")!;
        var restore = RepairCatalog.Find("drv-restore-backup")!;
        const string notRegistered = "Procedimiento no registrado en el catálogo.";

        Assert.Null(RepairExecutor.Validate(scan, NoParameters));
        // Copies made with `with` are refused as unregistered, whether they change the operations
        // or the id, so only the catalog's own entries pass.
        Assert.Equal(notRegistered, RepairExecutor.Validate(scan with { Operations = [new(RepairOpKind.RunSfc)] }, NoParameters));
        Assert.Equal(notRegistered, RepairExecutor.Validate(scan with { Id = "pnp-format-disk" }, NoParameters));
        // restart needs an instanceId: a missing one and one containing a .. segment are both
        // refused, while a well-formed PCI id passes.
        Assert.Equal("Device Instance ID no válido.", RepairExecutor.Validate(restart, NoParameters));
        Assert.Equal("Device Instance ID no válido.", RepairExecutor.Validate(restart, new Dictionary<string, string> { ["instanceId"] = "PCI\\..\\X" }));
        Assert.Null(RepairExecutor.Validate(restart, new Dictionary<string, string> { ["instanceId"] = "PCI\\VEN_10EC&DEV_8168\\01" }));
        // A backupId with a path-traversal prefix is refused with its own message.
        Assert.Equal("Identificador de respaldo no válido.", RepairExecutor.Validate(restore, new Dictionary<string, string> { ["backupId"] = "../bk" }));

        // A rejected procedure writes only the rejection and runs nothing.
        var result = await _executor.ExecuteAsync(restart, NoParameters, "tester", default);
        Assert.False(result.Success);
        Assert.Equal(["Device Instance ID no válido."], result.Log);
        Assert.Equal(["repair.rejected:rejected"], await AuditActions());
    }

    [Fact]
    public void Every_catalog_procedure_passes_its_own_allowlists()
    {
        // Distinct count equal to total count proves that catalog ids are unique.
        Assert.Equal(RepairCatalog.All.Count, RepairCatalog.All.Select(p => p.Id).Distinct().Count());
        foreach (var p in RepairCatalog.All)
        {
            // Supplies both parameter kinds at once, so every procedure finds whatever it
            // requires.
            var prm = new Dictionary<string, string> { ["instanceId"] = "USB\\VID_046D&PID_0825\\1", ["backupId"] = "bk-20250320" };
            Assert.Null(RepairExecutor.Validate(p, prm));
            Assert.Same(p, RepairCatalog.Find(p.Id));
            // Only procedures that act on a device or a backup ask for one.
            var needs = p.Operations.Concat(p.Reversal).Any(o => o.Kind is RepairOpKind.RestartDevice or RepairOpKind.EnableDevice
                or RepairOpKind.DisableDevice) ? "instanceId"
                : p.Operations.Any(o => o.Kind == RepairOpKind.RestoreDriverBackup) ? "backupId" : null;
            Assert.Equal(needs, p.RequiredParameter);
        }
    }

    [Fact]
    public async Task User_context_operations_are_only_logged_for_the_desktop()
    {
        // A user-context operation is only logged with a [usuario] prefix and its settings target;
        // no host action is called.
        var result = await _executor.ExecuteAsync(RepairCatalog.Find("audio-open-sound-settings")!, NoParameters, "tester", default);

        Assert.True(result.Success);
        Assert.Equal("[usuario] OpenSettings: ms-settings:sound", result.Log[0]);
        Assert.Empty(_host.Calls);
    }

    [Fact]
    public async Task Restore_backup_uses_the_host_and_the_first_failure_stops_the_run()
    {
        var restore = RepairCatalog.Find("drv-restore-backup")!;
        var prm = new Dictionary<string, string> { ["backupId"] = "bk-1" };

        // Success calls the host twice, restore point first and backup restore second, and flags a
        // required restart.
        var ok = await _executor.ExecuteAsync(restore, prm, "tester", default);
        Assert.True(ok.Success);
        Assert.True(ok.RestartRequired);
        Assert.Equal(2, _host.Calls.Count);
        Assert.StartsWith("restore-point:", _host.Calls[0]);
        Assert.Equal("restore:bk-1", _host.Calls[1]);

        _host.Calls.Clear();
        // Once restore points fail, the run stops after the first host call, so the backup is
        // never restored. Verified is false, the single log line carries the host's message, and
        // the last audit entry is repair.failed.
        _host.RestorePointOk = false;
        var failed = await _executor.ExecuteAsync(restore, prm, "tester", default);
        Assert.False(failed.Success);
        Assert.False(failed.Verified);
        Assert.Single(_host.Calls);
        Assert.Equal("✖ CreateRestorePoint IXDABEX: antes de restaurar controladores: Protección del sistema desactivada", failed.Log.Single());
        Assert.Equal("repair.failed:failed", (await AuditActions())[^1]);
    }
}
