using System.ComponentModel;
using System.Diagnostics;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Ipc;
using IXDABEX.DriverAI.Diagnostics.Repair;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Hardware;
using IXDABEX.DriverAI.Recovery;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>
/// Ejecuta con permisos de administrador las operaciones que arma FixService: este mismo programa
/// se relanza elevado con <c>--wu-install</c> y deja su reporte en un archivo que se lee al terminar.
/// Operaciones: <c>wu:&lt;id&gt;</c> y <c>cat:&lt;id&gt;</c> (Windows Update), <c>comp:&lt;clave&gt;</c>
/// (componentes de juego), <c>ghosts</c> (dispositivos fantasma) y <c>repair:&lt;id&gt;[@&lt;instancia&gt;]</c>.
/// </summary>
public sealed class WindowsUpdateInstallService
{
    private const string Actor = "usuario (elevado)";

    public async Task<WindowsUpdateInstallReport> RunAsync(List<string> ops, bool createRestorePoint, string title)
    {
        Directory.CreateDirectory(AppPaths.Root);
        var reportFile = Path.Combine(AppPaths.Root, $"elevated-{Guid.NewGuid():N}.json");
        var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
        foreach (var a in new[] { "--wu-install", "--report", reportFile, "--title", title }) psi.ArgumentList.Add(a);
        if (createRestorePoint) psi.ArgumentList.Add("--restore-point");
        foreach (var op in ops) psi.ArgumentList.Add(op);
        try
        {
            using var p = Process.Start(psi)!;
            await p.WaitForExitAsync();
            return File.Exists(reportFile)
                ? WindowsUpdateDriverInstaller.Deserialize(await File.ReadAllTextAsync(reportFile))
                  ?? new WindowsUpdateInstallReport(false, [], "El proceso elevado no dejó un reporte válido.")
                : new WindowsUpdateInstallReport(false, [], $"El proceso elevado terminó sin reporte (código {p.ExitCode}).");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return new WindowsUpdateInstallReport(false, [], "Operación cancelada: no se concedieron permisos de administrador.");
        }
        finally
        {
            File.Delete(reportFile);
        }
    }

    /// <summary>
    /// El lado elevado. Se llama desde App.OnStartup antes de crear ventanas; devuelve el código de
    /// salida del proceso (0 si todo salió bien).
    /// </summary>
    public static int RunElevated(string[] args)
    {
        string? Value(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var reportFile = Value("--report") ?? throw new ArgumentException("Falta --report.");
        var title = Value("--title") ?? "IXDABEX DRIVER";
        var ops = args.Where((a, i) => !a.StartsWith("--", StringComparison.Ordinal)
                                       && (i == 0 || args[i - 1] is not ("--report" or "--title"))).ToList();

        var report = Task.Run(() => RunOperationsAsync(ops, args.Contains("--restore-point"), title)).GetAwaiter().GetResult();
        File.WriteAllText(reportFile, WindowsUpdateDriverInstaller.Serialize(report));
        return report.Error is null && report.Items.All(i => i.Success) ? 0 : 1;
    }

    private static async Task<WindowsUpdateInstallReport> RunOperationsAsync(List<string> ops, bool restorePoint, string title)
    {
        var audit = new SqliteAuditLog(IxdabexDatabase.ForFile(AppPaths.Database));
        var runner = new SafeProcessRunner();
        var pnp = new PnpUtil(runner);
        var items = new List<WindowsUpdateInstallItem>();
        var reboot = false;
        string? error = null;

        // The restore point comes first, so it covers every change below.
        if (restorePoint)
        {
            var rp = new RestorePointService().Create("IXDABEX DRIVER: " + title);
            items.Add(new("restore-point", "Punto de restauración", rp.Success, rp.Message));
        }

        var updates = ops.Where(o => o.StartsWith("wu:", StringComparison.Ordinal) || o.StartsWith("cat:", StringComparison.Ordinal)).ToList();
        if (updates.Count > 0)
        {
            var wu = await WindowsUpdateDriverInstaller.InstallAsync(updates, audit, Actor);
            items.AddRange(wu.Items);
            reboot |= wu.RebootRequired;
            error = wu.Error;
        }

        var components = ops.Where(o => o.StartsWith("comp:", StringComparison.Ordinal)).Select(o => o[5..]).ToList();
        if (components.Count > 0) items.AddRange(GameComponents.Install(components));

        if (ops.Contains("ghosts"))
        {
            foreach (var g in GhostDevices.List())
            {
                // PnPUtil only takes the instance ids that InputValidation admits; any other ghost
                // becomes a failed item and the run goes on.
                if (!InputValidation.IsDeviceInstanceId(g.InstanceId))
                {
                    items.Add(new("ghost:" + g.InstanceId, g.Name, false, "ID no admitido por PnPUtil"));
                    continue;
                }
                var r = await pnp.RemoveDeviceAsync(g.InstanceId, default);
                items.Add(new("ghost:" + g.InstanceId, g.Name, r.ExitCode == 0,
                    r.ExitCode == 0 ? "Eliminado" : $"PnPUtil terminó con código {r.ExitCode}"));
                await audit.WriteAsync(Actor, "device.remove-ghost", g.InstanceId, r.ExitCode == 0 ? "ok" : "error", r.StdErr);
            }
        }

        var executor = new RepairExecutor(runner, audit, new ElevatedHostActions());
        foreach (var op in ops.Where(o => o.StartsWith("repair:", StringComparison.Ordinal)))
        {
            var spec = op[7..];
            var at = spec.IndexOf('@');
            var id = at < 0 ? spec : spec[..at];
            if (RepairCatalog.Find(id) is not { } procedure)
            {
                items.Add(new(op, id, false, "Reparación desconocida."));
                continue;
            }
            var parameters = new Dictionary<string, string>();
            if (at >= 0) parameters["instanceId"] = spec[(at + 1)..];
            var result = await executor.ExecuteAsync(procedure, parameters, Actor, default);
            reboot |= result.RestartRequired;
            items.Add(new(op, procedure.Title, result.Success, string.Join(" · ", result.Log)));
        }

        return new WindowsUpdateInstallReport(reboot, items, error);
    }

    /// <summary>Host actions of the elevated helper: restore points here, backups through the IXDABEX service.</summary>
    private sealed class ElevatedHostActions : IRepairHostActions
    {
        public Task<(bool ok, string msg)> CreateRestorePointAsync(string description, CancellationToken ct)
        {
            var r = new RestorePointService().Create(description);
            return Task.FromResult((r.Success, r.Message));
        }

        public async Task<(bool ok, string msg)> RestoreBackupAsync(string backupId, CancellationToken ct)
        {
            var r = await new IxdabexServiceClient().SendAsync(ServiceCommands.RestoreBackup,
                new System.Text.Json.Nodes.JsonObject { ["backupId"] = backupId }, ct);
            return (r.Success, r.Message);
        }

        public async Task<(bool ok, string msg)> BackupAllAsync(CancellationToken ct)
        {
            var r = await new IxdabexServiceClient().SendAsync(ServiceCommands.BackupAllDrivers, null, ct);
            return (r.Success, r.Message);
        }
    }
}
