/*
 * Runs catalog-registered repair procedures on the host and writes an audit entry for every run.
 * ExecuteAsync calls Validate first, which checks that the procedure is the catalog's own instance
 * and that its parameters and operation arguments are in the catalog whitelists; a rejected
 * procedure is audited and nothing runs. Operations then run in order through RunAsync, which maps
 * each kind to a fixed executable with fixed arguments, a ServiceController action, or a call on
 * the host actions object. The first failing operation stops the run, and otherwise VerifyAsync
 * checks service state before the final audit entry.
 */
using System.IO;
using System.ServiceProcess;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Diagnostics.Repair;

/// <summary>Ejecuta procedimientos validados contra la lista blanca del catálogo.
/// Nunca acepta texto del usuario como argumento de un comando del sistema.
/// Toda ejecución se audita.</summary>
public sealed class RepairExecutor
{
    /// <summary>
    /// Runs the external tools with a timeout; Map turns the ProcessResult it returns into the (ok,
    /// message, restartNeeded) tuple used by ExecuteAsync.
    /// </summary>
    private readonly SafeProcessRunner _runner;
    private readonly IAuditLog _audit;
    /// <summary>
    /// Performs the restore point and driver backup operations that are not external commands.
    /// </summary>
    private readonly IRepairHostActions _host;

    public RepairExecutor(SafeProcessRunner runner, IAuditLog audit, IRepairHostActions host)
    {
        _runner = runner;
        _audit = audit;
        _host = host;
    }

    /// <summary>Valida que el procedimiento pertenece al catálogo y que sus parámetros
    /// cumplen las reglas de <see cref="InputValidation"/>. Función pura y auditable.</summary>
    public static string? Validate(RepairProcedure p, IReadOnlyDictionary<string, string> parameters)
    {
        var registered = RepairCatalog.Find(p.Id);
        // Requiring the very instance held by the catalog, not just a matching Id, rejects a
        // procedure built elsewhere with a registered Id but different operations.
        if (registered is null || !ReferenceEquals(registered, p))
            return "Procedimiento no registrado en el catálogo.";

        // Each parameter is checked only when the procedure names it as required; a missing key
        // yields null, which goes to the validator as is.
        if (p.RequiredParameter == "instanceId" && !InputValidation.IsDeviceInstanceId(parameters.GetValueOrDefault("instanceId")))
            return "Device Instance ID no válido.";
        if (p.RequiredParameter == "backupId" && !InputValidation.IsIdentifier(parameters.GetValueOrDefault("backupId")))
            return "Identificador de respaldo no válido.";

        // Reversal operations are checked as well, although ExecuteAsync only runs Operations.
        // Kinds not listed in the switch pass without an argument check.
        foreach (var op in p.Operations.Concat(p.Reversal))
        {
            switch (op.Kind)
            {
                case RepairOpKind.RestartService or RepairOpKind.StartService:
                    if (op.Argument is null || !RepairCatalog.AllowedServices.Contains(op.Argument))
                        return "Servicio no permitido: " + op.Argument;
                    break;
                case RepairOpKind.OpenSettings:
                    if (op.Argument is null || !RepairCatalog.AllowedSettingsUris.Contains(op.Argument))
                        return "URI de configuración no permitida: " + op.Argument;
                    break;
                case RepairOpKind.SetPowerPlan:
                    if (op.Argument is null || !RepairCatalog.PowerPlans.ContainsKey(op.Argument))
                        return "Plan de energía no permitido: " + op.Argument;
                    break;
            }
        }
        return null;
    }

    public async Task<RepairExecutionResult> ExecuteAsync(
        RepairProcedure p, IReadOnlyDictionary<string, string> parameters, string actor, CancellationToken ct)
    {
        // Collects one line per operation; it is returned in the result and joined into the final
        // audit entry.
        var log = new List<string>();
        string? error = Validate(p, parameters);
        if (error is not null)
        {
            await _audit.WriteAsync(actor, "repair.rejected", p.Id, "rejected", error, ct).ConfigureAwait(false);
            // A rejected procedure reports no verification and no restart.
            return new RepairExecutionResult(p.Id, false, null, new[] { error }, false);
        }
        await _audit.WriteAsync(actor, "repair.start", p.Id, "started", null, ct).ConfigureAwait(false);

        // Starts from the procedure's own flag; operations can only turn it on, never off.
        bool restart = p.RequiresRestart;
        foreach (var op in p.Operations)
        {
            // Cancellation is checked between operations; an operation already running only sees
            // the token passed into it.
            ct.ThrowIfCancellationRequested();
            // User-context operations are only logged here, so they do not count toward failure or
            // verification.
            if (op.RunsInUserContext)
            {
                log.Add($"[usuario] {op.Kind}: {op.Argument}");
                continue; // se ejecuta en el escritorio del usuario, no aquí.
            }
            var (ok, message, rebootNeeded) = await RunAsync(op, parameters, ct).ConfigureAwait(false);
            log.Add($"{(ok ? "✔" : "✖")} {op.Kind} {op.Argument}: {message}");
            restart |= rebootNeeded;
            if (!ok)
            {
                await _audit.WriteAsync(actor, "repair.failed", p.Id, "failed", message, ct).ConfigureAwait(false);
                // Stops at the first failure without undoing earlier operations; restart reflects
                // only the operations run so far.
                return new RepairExecutionResult(p.Id, false, false, log, restart);
            }
        }

        // Null means no objective check was possible, so the procedure's written verification text
        // is logged instead.
        bool? verified = await VerifyAsync(p, parameters).ConfigureAwait(false);
        log.Add(verified is null ? $"Comprobación posterior manual: {p.Verification}"
                : verified.Value ? "Comprobación posterior superada."
                : "La comprobación posterior FALLÓ: el problema no se considera resuelto.");
        await _audit.WriteAsync(actor, "repair.done", p.Id, verified == false ? "not_verified" : "ok",
            string.Join(" | ", log), ct).ConfigureAwait(false);
        // Success is true unless verification returned false; for example a procedure with only
        // FlushDns gets null from VerifyAsync and so reports success with the manual check text.
        return new RepairExecutionResult(p.Id, verified != false, verified, log, restart);
    }

    /// <summary>
    /// The third tuple item says whether this operation needs a system restart.
    /// </summary>
    private async Task<(bool ok, string message, bool restartNeeded)> RunAsync(
        RepairOperation op, IReadOnlyDictionary<string, string> prm, CancellationToken ct)
    {
        var timeout = TimeSpan.FromMinutes(2);
        switch (op.Kind)
        {
            case RepairOpKind.RestartService:
                // Argument is non-null here because Validate rejected null service names;
                // RestartService checks the whitelist again.
                return (RestartService(op.Argument!, restart: true), "Servicio " + op.Argument, false);
            case RepairOpKind.StartService:
                return (RestartService(op.Argument!, restart: false), "Servicio " + op.Argument, false);
            case RepairOpKind.RestartDevice:
                // The instance ID was checked in Validate when the procedure declares instanceId
                // as its required parameter.
                return Map(await _runner.RunAsync("pnputil.exe", new[] { "/restart-device", prm["instanceId"] }, timeout, ct).ConfigureAwait(false));
            case RepairOpKind.DisableDevice:
                return Map(await _runner.RunAsync("pnputil.exe", new[] { "/disable-device", prm["instanceId"] }, timeout, ct).ConfigureAwait(false));
            case RepairOpKind.EnableDevice:
                return Map(await _runner.RunAsync("pnputil.exe", new[] { "/enable-device", prm["instanceId"] }, timeout, ct).ConfigureAwait(false));
            case RepairOpKind.ScanHardwareChanges:
                return Map(await _runner.RunAsync("pnputil.exe", new[] { "/scan-devices" }, timeout, ct).ConfigureAwait(false));
            case RepairOpKind.FlushDns:
                return Map(await _runner.RunAsync("ipconfig.exe", new[] { "/flushdns" }, timeout, ct).ConfigureAwait(false));
            case RepairOpKind.ReleaseRenewIp:
                // The release exit code is only reported; success depends on the renew exit code
                // alone, and renew gets three minutes.
                var rel = await _runner.RunAsync("ipconfig.exe", new[] { "/release" }, timeout, ct).ConfigureAwait(false);
                var ren = await _runner.RunAsync("ipconfig.exe", new[] { "/renew" }, TimeSpan.FromMinutes(3), ct).ConfigureAwait(false);
                return (ren.ExitCode == 0, $"release={rel.ExitCode} renew={ren.ExitCode}", false);
            case RepairOpKind.ResetWinsock:
                var ws = await _runner.RunAsync("netsh.exe", new[] { "winsock", "reset" }, timeout, ct).ConfigureAwait(false);
                // Winsock and TCP/IP resets always ask for a restart, whatever the exit code.
                return (ws.ExitCode == 0, Tail(ws.StdOut), true);
            case RepairOpKind.ResetTcpIp:
                var ip = await _runner.RunAsync("netsh.exe", new[] { "int", "ip", "reset" }, timeout, ct).ConfigureAwait(false);
                return (ip.ExitCode == 0, Tail(ip.StdOut), true);
            case RepairOpKind.ClearPrintQueue:
                return ClearPrintQueue();
            case RepairOpKind.RunSfc:
                // SFC and DISM get 60 and 90 minute timeouts instead of the default two minutes.
                return Map(await _runner.RunAsync("sfc.exe", new[] { "/scannow" }, TimeSpan.FromMinutes(60), ct).ConfigureAwait(false));
            case RepairOpKind.RunDismRestoreHealth:
                return Map(await _runner.RunAsync("dism.exe",
                    new[] { "/Online", "/Cleanup-Image", "/RestoreHealth" }, TimeSpan.FromMinutes(90), ct).ConfigureAwait(false));
            case RepairOpKind.SetPowerPlan:
                return Map(await _runner.RunAsync("powercfg.exe",
                    new[] { "/setactive", RepairCatalog.PowerPlans[op.Argument!] }, timeout, ct).ConfigureAwait(false));
            case RepairOpKind.ResyncTime:
                return Map(await _runner.RunAsync("w32tm.exe", new[] { "/resync" }, timeout, ct).ConfigureAwait(false));
            case RepairOpKind.CreateRestorePoint:
                // The argument is optional for this kind; without it the default description is
                // used.
                var (rpOk, rpMsg) = await _host.CreateRestorePointAsync(op.Argument ?? "IXDABEX Driver AI", ct).ConfigureAwait(false);
                return (rpOk, rpMsg, false);
            case RepairOpKind.RestoreDriverBackup:
                var (rbOk, rbMsg) = await _host.RestoreBackupAsync(prm["backupId"], ct).ConfigureAwait(false);
                return (rbOk, rbMsg, false);
            case RepairOpKind.BackupAllDrivers:
                var (bkOk, bkMsg) = await _host.BackupAllAsync(ct).ConfigureAwait(false);
                return (bkOk, bkMsg, false);
            default:
                // User-context kinds never reach this switch; any other unhandled kind reports
                // failure, which stops the procedure.
                return (false, "Operación no admitida por el ejecutor.", false);
        }
    }

    /// <summary>Solo servicios de la lista blanca y nombres de servicio, nunca rutas.</summary>
    private static bool RestartService(string name, bool restart)
    {
        // Rechecking the whitelist keeps this method from acting on any other name; off Windows it
        // reports failure.
        if (!OperatingSystem.IsWindows() || !RepairCatalog.AllowedServices.Contains(name)) return false;
        try
        {
            using var svc = new ServiceController(name);
            // Only a running service that can stop is stopped; in start mode, or when CanStop is
            // false, a running service is left as is and reported running.
            if (restart && svc.Status == ServiceControllerStatus.Running && svc.CanStop)
            {
                svc.Stop();
                // WaitForStatus throws a timeout after 30 seconds, which the catch below turns
                // into false.
                svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            if (svc.Status != ServiceControllerStatus.Running)
            {
                svc.Start();
                svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
            // Refresh updates the cached status so the result reflects the service's current
            // state.
            svc.Refresh();
            return svc.Status == ServiceControllerStatus.Running;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            return false;
        }
    }

    private static (bool, string, bool) ClearPrintQueue()
    {
        if (!OperatingSystem.IsWindows()) return (false, "Requiere Windows", false);
        try
        {
            using var spooler = new ServiceController("Spooler");
            // The spooler is stopped first so it does not hold the queued files while they are
            // deleted.
            if (spooler.Status == ServiceControllerStatus.Running)
            {
                spooler.Stop();
                spooler.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool", "PRINTERS");
            int removed = 0;
            // Only .SPL and .SHD files are removed; any other file in the folder is left.
            foreach (var f in Directory.EnumerateFiles(dir).Where(f =>
                         f.EndsWith(".SPL", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".SHD", StringComparison.OrdinalIgnoreCase)))
            {
                File.Delete(f);
                removed++;
            }
            spooler.Start();
            spooler.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            // The count includes both file types, so two queued jobs with one .SPL and one .SHD
            // each report 4.
            return (true, $"{removed} archivos de cola eliminados", false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException
                                       or System.ServiceProcess.TimeoutException)
        {
            // The spooler is started again, so a failed deletion does not leave printing stopped.
            RestartService("Spooler", restart: false);
            return (false, ex.Message, false);
        }
    }

    /// <summary>Comprobación posterior objetiva: por ahora, estado de los servicios del
    /// procedimiento. Los demás describen la verificación en texto y no se afirma acierto.</summary>
    private static Task<bool?> VerifyAsync(RepairProcedure p, IReadOnlyDictionary<string, string> prm)
    {
        if (!OperatingSystem.IsWindows()) return Task.FromResult<bool?>(null);
        // Only services named in Operations are checked, and Validate already limited them to the
        // whitelist.
        var services = p.Operations.Where(o => o.Kind is RepairOpKind.RestartService or RepairOpKind.StartService)
                               .Select(o => o.Argument!).ToList();
        if (services.Count == 0) return Task.FromResult<bool?>(null);
        try
        {
            // All stops at the first service that is not running.
            return Task.FromResult<bool?>(services.All(s =>
            {
                using var svc = new ServiceController(s);
                return svc.Status == ServiceControllerStatus.Running;
            }));
        }
        catch (InvalidOperationException)
        {
            // An error while querying a service counts as failed verification rather than an
            // unknown result.
            return Task.FromResult<bool?>(false);
        }
    }

    /// <summary>
    /// Exit codes 0 and 3010 both count as success, and 3010 also sets the restart flag; for
    /// example exit 3010 gives (true, "código 3010 …", true). A timeout replaces the message but
    /// success still follows the exit code.
    /// </summary>
    internal static (bool, string, bool) Map(ProcessResult r) =>
        (r.ExitCode == 0 || r.ExitCode == 3010,
         r.TimedOut ? "Tiempo agotado" : $"código {r.ExitCode} {Tail(r.StdOut)}",
         r.ExitCode == 3010);

    /// <summary>
    /// Output up to 300 characters is trimmed; longer output keeps its first 300 characters
    /// untrimmed plus an ellipsis, so 500 characters become 301.
    /// </summary>
    internal static string Tail(string s) => s.Length <= 300 ? s.Trim() : s[..300] + "…";
}
