/*
 * Dispatches commands that arrive from the interface or CLI process. HandleAsync switches on the
 * command name and validates its parameters. Some commands are answered inside the request
 * (status, lists, verify, device restart and scan, restore point, import). Backup, restore, repair
 * and install instead hand a closure to OperationQueue and return the new operation id at once,
 * and the queue runs the work later. Queued closures signal failure by throwing, which the queue
 * records. The class also implements IRepairHostActions, so RepairExecutor can call back into it
 * for restore points, restores and full backups.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Ipc;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Diagnostics.Analysis;
using IXDABEX.DriverAI.Diagnostics.Repair;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Hardware;
using IXDABEX.DriverAI.Recovery;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.WindowsService;

/// <summary>Recibe y valida comandos del proceso de interfaz/CLI.</summary>
public sealed class CommandHandler : IRepairHostActions
{
    private readonly OperationQueue _queue;
    private readonly DriverBackupService _backups;
    private readonly RestorePointService _restorePoints;
    private readonly PnpUtil _pnp;
    private readonly SafeProcessRunner _runner;
    private readonly IAuditLog _audit;
    private readonly InstallJobRepository _jobs;
    private readonly BackupRepository _backupRepo;
    private readonly ServicePaths _paths;
    private readonly ILogger<CommandHandler> _log;
    /// <summary>
    /// Created here rather than injected; InstallAsync and the WmiProbe it passes to the install
    /// engine share this one instance.
    /// </summary>
    private readonly WmiHardwareInventory _inventory = new();

    /// <summary>
    /// One static client shared by every install download, with a 30-minute timeout per request.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    public CommandHandler(OperationQueue queue, DriverBackupService backups, RestorePointService restorePoints,
        PnpUtil pnp, SafeProcessRunner runner, IAuditLog audit, InstallJobRepository jobs, BackupRepository backupRepo,
        ServicePaths paths, ILogger<CommandHandler> log)
    {
        _queue = queue;
        _backups = backups;
        _restorePoints = restorePoints;
        _pnp = pnp;
        _runner = runner;
        _audit = audit;
        _jobs = jobs;
        _backupRepo = backupRepo;
        _paths = paths;
        _log = log;
    }

    public async Task<PipeResponse> HandleAsync(PipeRequest req, string actor, CancellationToken ct)
    {
        // Missing parameters become an empty object, so each p[...] lookup below yields null and
        // the command's own validation rejects it.
        var p = req.Parameters ?? new JsonObject();
        try
        {
            switch (req.Command)
            {
                case "ping":
                    return Ok(req, "");
                case "status":
                    // Every field is read live on each call, and the operation list includes
                    // finished operations in queue-time order.
                    return Ok(req, "Servicio IXDABEX en ejecución", JsonSerializer.SerializeToNode(new
                    {
                        version = typeof(CommandHandler).Assembly.GetName().Version?.ToString(),
                        operations = _queue.Snapshot.Select(o => new { o.Id, o.Kind, o.State, o.Result, queuedAt = o.QueuedAt }),
                        systemProtection = _restorePoints.IsSystemProtectionEnabled(),
                        rebootPending = PendingRebootDetector.IsRebootPending()
                    }, Json.Options));
                case "operation.cancel":
                    // A missing or non-GUID id fails TryParse. Cancel also returns false for an
                    // operation no longer queued or running, so both cases give the same not-found
                    // message.
                    return Guid.TryParse(p["operationId"]?.GetValue<string>(), out var opId) && _queue.Cancel(opId)
                        ? Ok(req, "") : Fail(req, "Operación no encontrada.");

                case "backup.all":
                {
                    // Only the operation id goes back to the caller; the backup detail becomes the
                    // operation's Result, visible later through status.
                    var id = await _queue.EnqueueAsync("backup.all", actor, async t =>
                    {
                        var res = await _backups.BackupAllAsync(t);
                        // A backup that failed fails its operation, so it is not reported as done.
                        return res.ok ? res.detail : throw new InvalidOperationException(res.detail);
                    }, ct);
                    return Ok(req, "Respaldo en cola.", JsonValue.Create(id.ToString()));
                }
                case "backup.verify":
                {
                    var id = p["backupId"]?.GetValue<string>();
                    if (!InputValidation.IsIdentifier(id)) return Fail(req, "Identificador de respaldo no válido.");
                    // Verification runs inside the request, and any issues are joined with "; "
                    // into the response message.
                    var (ok, issues) = await _backups.VerifyAsync(id, ct);
                    return new PipeResponse(req.Id, ok, ok ? "Respaldo íntegro." : string.Join("; ", issues));
                }
                case "backup.restore":
                {
                    var id = p["backupId"]?.GetValue<string>();
                    if (!InputValidation.IsIdentifier(id)) return Fail(req, "Identificador de respaldo no válido.");
                    // The id is validated before queueing and captured by the closure, which
                    // restores it when the queue reaches the operation.
                    var restoreOpId = await _queue.EnqueueAsync("backup.restore", actor, async t =>
                    {
                        var r = await _backups.RestoreAsync(id, t);
                        return r.Success ? r.Message : throw new InvalidOperationException(r.Message);
                    }, ct);
                    return Ok(req, "Restauración en cola.", JsonValue.Create(restoreOpId.ToString()));
                }
                case "device.restart":
                {
                    var iid = p["instanceId"]?.GetValue<string>();
                    if (!InputValidation.IsDeviceInstanceId(iid)) return Fail(req, "Device Instance ID no válido.");
                    var r = await _pnp.RestartDeviceAsync(iid, ct);
                    // Exit code 0 and PnpUtil.RebootRequired both count as success, for the audit
                    // entry and the response alike. Any other code is audited as failed together
                    // with PnPUtil's output.
                    await _audit.WriteAsync(actor, "device.restart", iid, r.ExitCode == 0 || r.ExitCode == PnpUtil.RebootRequired ? "ok" : "failed", r.StdOut, ct);
                    return new PipeResponse(req.Id, r.ExitCode == 0 || r.ExitCode == PnpUtil.RebootRequired,
                        r.ExitCode == PnpUtil.RebootRequired ? "Reiniciado; Windows requiere reinicio." : $"PnPUtil código {r.ExitCode}");
                }
                case "device.scan":
                {
                    var r = await _pnp.ScanDevicesAsync(ct);
                    return new PipeResponse(req.Id, r.ExitCode == 0, $"Búsqueda de cambios de hardware: código {r.ExitCode}");
                }
                case "restore-point.create":
                {
                    // The description is capped after control characters are removed, so a
                    // 70-character text with one newline keeps its first 64 printable characters.
                    var desc = Clean(p["description"]?.GetValue<string>() ?? "IXDABEX Driver AI", 64);
                    // The restore point is created synchronously inside the request, not through
                    // the queue.
                    var res = _restorePoints.Create(desc);
                    await _audit.WriteAsync(actor, "restore-point.create", desc, res.Success ? "ok" : "failed", res.Message, ct);
                    // The service's own result code is passed through, unlike Fail, which always
                    // reports "error".
                    return new PipeResponse(req.Id, res.Success, res.Message, null, res.Code);
                }
                case "diagnostics.minidumps":
                {
                    var snap = EventLogCollector.ListMinidumps();
                    return Ok(req, "Minivolcados", JsonSerializer.SerializeToNode(snap.Select(m => new { m.Name, m.Created, m.Length }), Json.Options));
                }
                case "repair.run":
                {
                    var procId = p["procedureId"]?.GetValue<string>();
                    // A missing procedure id or one not in the catalog is rejected the same way.
                    var proc = procId is null ? null : RepairCatalog.Find(procId);
                    if (proc is null) return Fail(req, "Procedimiento no registrado.");
                    var prm = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Only these two keys are forwarded to the procedure, and any other parameters
                    // in the request are ignored.
                    foreach (var k in new[] { "instanceId", "backupId" })
                        if (p[k]?.GetValue<string>() is { } v) prm[k] = v;
                    // Validation runs before queueing, so bad parameters fail the request at once
                    // instead of producing a queued operation that fails later.
                    var err = RepairExecutor.Validate(proc, prm);
                    if (err is not null) return Fail(req, err);
                    // The executor receives this handler as its IRepairHostActions, so repair
                    // steps call back into the three methods at the end of this class.
                    var executor = new RepairExecutor(_runner, _audit, this);
                    var repairOpId = await _queue.EnqueueAsync("repair." + proc.Id, actor, async t =>
                    {
                        var result = await executor.ExecuteAsync(proc, prm, actor, t);
                        // The repair result is stored as a JSON string in the operation's Result.
                        return JsonSerializer.Serialize(result, Json.Options);
                    }, ct);
                    return Ok(req, "Reparación en cola.", JsonValue.Create(repairOpId.ToString()));
                }
                case "driver.install":
                    return await InstallAsync(req, p, actor, ct);
                case "backup.list":
                    return Ok(req, "Respaldos", JsonSerializer.SerializeToNode(_backupRepo.List(), Json.Options));
                case "restore-point.list":
                    return Ok(req, "Puntos de restauración", JsonSerializer.SerializeToNode(_restorePoints.List(), Json.Options));
                case "backup.import":
                {
                    var zip = p["zipPath"]?.GetValue<string>() ?? "";
                    // The path must end in .zip (any case), exist and be fully qualified. A
                    // missing parameter becomes "" and fails the first test.
                    if (!zip.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || !File.Exists(zip) || !Path.IsPathFullyQualified(zip))
                        return Fail(req, "Ruta de archivo no válida.");
                    var res = await _backups.ImportAsync(zip, ct);
                    return new PipeResponse(req.Id, res.Success, res.Message);
                }
                default:
                    return Fail(req, "Comando no implementado.");
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException or IOException or JsonException)
        {
            _log.LogWarning(ex, "Comando {Command} fallido", req.Command);
            await _audit.WriteAsync(actor, req.Command, "-", "error", ex.Message, ct);
            return Fail(req, ex.Message);
        }
    }

    /// <summary>
    /// Every check up to the compatibility guard runs inside the request, so a rejected install
    /// never reaches the queue; only the download and installation are queued.
    /// </summary>
    private async Task<PipeResponse> InstallAsync(PipeRequest req, JsonObject p, string actor, CancellationToken ct)
    {
        var iid = p["instanceId"]?.GetValue<string>();
        if (!InputValidation.IsDeviceInstanceId(iid)) return Fail(req, "Device Instance ID no válido.");
        // Only a JSON true passes; a missing or false value fails.
        if (p["userApproved"]?.GetValue<bool>() != true) return Fail(req, "Se requiere autorización explícita del usuario.");
        var candidate = p["candidate"]?.Deserialize<DriverCandidate>(Json.Options);
        if (candidate is null || !InputValidation.IsIdentifier(candidate.Id) || candidate.DownloadUrl is null)
            return Fail(req, "Candidato no válido.");

        var system = await _inventory.GetSystemProfileAsync(ct);
        var devices = await _inventory.GetDevicesAsync(ct);
        // The device must be present in a fresh inventory read, matched by instance id ignoring
        // case.
        var device = devices.FirstOrDefault(d => d.InstanceId.Equals(iid, StringComparison.OrdinalIgnoreCase));
        if (device is null) return Fail(req, "Dispositivo no encontrado.");
        var compat = new CompatibilityGuard(TrustedSourceRegistry.Default()).Evaluate(device, candidate, system, true);
        // ManualOnly rejects even when the classification is not Blocked. The message lists only
        // checks whose outcome is Blocked, so such a rejection can carry no details.
        if (compat.Classification == CompatibilityClass.Blocked || compat.ManualOnly)
            return Fail(req, "El AI Compatibility Guard bloquea esta instalación: " +
                string.Join("; ", compat.Checks.Where(c => c.Outcome == CompatibilityClass.Blocked).Select(c => c.Detail)));

        // The job id is made before queueing so it can be returned together with the operation id
        // before any work runs.
        var jobId = Guid.NewGuid();
        var opId = await _queue.EnqueueAsync("driver.install", actor, async t =>
        {
            var download = new SecureDownloadEngine(Http, _paths.Downloads);
            var dl = await download.DownloadAsync(new DownloadRequest(
                candidate.Id, new Uri(candidate.DownloadUrl), candidate.Sha256 ?? "", candidate.SizeBytes, candidate.Id + ".zip"), null, t);
            // A failed download returns its message without throwing, so the queue records the
            // operation as Succeeded with that text as Result.
            if (!dl.Success) return dl.Message;

            // The flag is read from the request parameters when the operation runs. The point is
            // created before the engine starts and stays null when it is not requested.
            var restorePoint = p["createRestorePoint"]?.GetValue<bool>() == true
                ? _restorePoints.Create("IXDABEX: antes de instalar " + candidate.Id) : null;

            // The probe lets the engine re-read the device through the shared inventory. Staging
            // and the verified download directory tell it where packages sit.
            var engine = new DriverInstallEngine(_pnp, _backups, new WmiProbe(_inventory), _audit, _jobs,
                _paths.Staging, download.VerifiedDirectory);
            var report = await engine.InstallAsync(new InstallRequest(jobId, device, candidate, compat, dl.FilePath!, true), null, t);
            // A requested restore point that could not be made is told in the report's message.
            if (restorePoint is { Success: false })
                report = report with { Message = $"{report.Message} Punto de restauración no creado: {restorePoint.Message}" };
            return JsonSerializer.Serialize(report, Json.Options);
        }, ct);
        return Ok(req, "Instalación en cola.", JsonSerializer.SerializeToNode(new { operationId = opId, jobId }, Json.Options));
    }

    /// <summary>Sonda WMI usada por el motor de instalación.</summary>
    private sealed class WmiProbe(WmiHardwareInventory inv) : IInstalledDriverProbe
    {
        /// <summary>
        /// Each call re-reads the full device inventory and picks the instance id ignoring case, or
        /// returns null if the device is gone.
        /// </summary>
        public async Task<DeviceInfo?> GetDeviceAsync(string instanceId, CancellationToken ct)
        {
            var devices = await inv.GetDevicesAsync(ct);
            return devices.FirstOrDefault(d => d.InstanceId.Equals(instanceId, StringComparison.OrdinalIgnoreCase));
        }
    }

    // ---- IRepairHostActions ----
    public Task<(bool ok, string msg)> CreateRestorePointAsync(string description, CancellationToken ct)
    {
        var r = _restorePoints.Create(description);
        // A "not_available" result counts as success, so a repair step that asks for a restore
        // point is not stopped on a system that reports that code.
        return Task.FromResult((r.Success || r.Code == "not_available", r.Message));
    }
    public async Task<(bool ok, string msg)> RestoreBackupAsync(string backupId, CancellationToken ct)
    {
        var r = await _backups.RestoreAsync(backupId, ct);
        return (r.Success, r.Message);
    }
    public async Task<(bool ok, string msg)> BackupAllAsync(CancellationToken ct)
    {
        var r = await _backups.BackupAllAsync(ct);
        return (r.ok, r.detail);
    }

    /// <summary>
    /// Removes control characters and then keeps at most max characters, for example "a\tb" with
    /// max 1 gives "a".
    /// </summary>
    private static string Clean(string s, int max) => new(s.Where(c => !char.IsControl(c)).Take(max).ToArray());
    private static PipeResponse Ok(PipeRequest r, string m, JsonNode? data = null) => new(r.Id, true, m, data);
    /// <summary>
    /// Failures never carry data and always use the code "error".
    /// </summary>
    private static PipeResponse Fail(PipeRequest r, string m) => new(r.Id, false, m, null, "error");
}
