using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Install;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>Una instalación aprobada: el paquete ya descargado y verificado para un dispositivo.</summary>
public sealed record InstallRequest(Guid JobId, DeviceInfo Device, DriverCandidate Candidate, CompatibilityResult Compatibility, string PackagePath, bool UserApproved);

/// <summary>Resultado de una instalación: estado final, respaldo usado y cada paso recorrido.</summary>
public sealed record InstallReport(Guid JobId, bool Success, InstallState State, bool RebootRequired, string? BackupId, string Message, IReadOnlyList<InstallTransition> Steps);

/// <summary>
/// Instala un paquete verificado siguiendo la máquina de estados de instalación: aprobación, validación,
/// respaldo del controlador actual, instalación del INF con PnPUtil y comprobación en el dispositivo.
/// Si algo falla después de instalar, se restaura el respaldo.
/// </summary>
public sealed class DriverInstallEngine
{
    private const string Actor = "service";
    private readonly PnpUtil _pnp;
    private readonly IDriverBackupProvider _backups;
    private readonly IInstalledDriverProbe _probe;
    private readonly IAuditLog _audit;
    private readonly InstallJobRepository _jobs;
    private readonly string _stagingDir;
    private readonly string _verifiedDir;

    public DriverInstallEngine(PnpUtil pnp, IDriverBackupProvider backups, IInstalledDriverProbe probe, IAuditLog audit,
        InstallJobRepository jobs, string stagingDir, string verifiedDir)
    {
        _pnp = pnp;
        _backups = backups;
        _probe = probe;
        _audit = audit;
        _jobs = jobs;
        _stagingDir = stagingDir;
        _verifiedDir = verifiedDir;
    }

    public async Task<InstallReport> InstallAsync(InstallRequest req, IProgress<InstallTransition>? progress, CancellationToken ct)
    {
        var sm = new InstallStateMachine();
        string? backupId = null;
        string? error = null;
        var reboot = false;
        var stage = Path.Combine(_stagingDir, req.JobId.ToString("N"));

        async Task Step(InstallState next, string reason)
        {
            var from = sm.State;
            sm.MoveTo(next, reason);
            _jobs.Upsert(req.JobId, req.Candidate.Id, req.Device.InstanceId, next.ToString(), backupId, error);
            _jobs.AddEvent(req.JobId, from.ToString(), next.ToString(), reason);
            await _audit.WriteAsync(Actor, "install." + next.ToString().ToLowerInvariant(), req.Device.InstanceId,
                next is InstallState.Failed or InstallState.RollbackRequired ? "failed" : "ok", reason, CancellationToken.None).ConfigureAwait(false);
            progress?.Report(sm.History[^1]);
        }

        InstallReport Report(string message) => new(req.JobId, sm.State is InstallState.Completed or InstallState.AwaitingRestart,
            sm.State, reboot, backupId, message, sm.History.ToList());

        async Task<InstallReport> Fail(string message)
        {
            error = message;
            await Step(InstallState.Failed, message).ConfigureAwait(false);
            return Report(message);
        }

        // A failure once PnPUtil has run restores the backup taken before it.
        async Task<InstallReport> RollBack(string message)
        {
            error = message;
            await Step(InstallState.RollbackRequired, message).ConfigureAwait(false);
            if (backupId is null)
                return await Fail(message + " No hay respaldo exportado que restaurar (controlador integrado de Windows).").ConfigureAwait(false);
            var restored = await _backups.RestoreAsync(backupId, ct).ConfigureAwait(false);
            if (!restored.Success)
                return await Fail(message + " La restauración del respaldo falló: " + restored.Message).ConfigureAwait(false);
            await Step(InstallState.RolledBack, restored.Message).ConfigureAwait(false);
            return Report(message + " Se restauró el controlador anterior.");
        }

        try
        {
            await Step(InstallState.AwaitingApproval, $"{req.Candidate.Id} para {req.Device.Name}").ConfigureAwait(false);
            if (!req.UserApproved)
            {
                error = "Se requiere autorización explícita del usuario.";
                await Step(InstallState.Cancelled, error).ConfigureAwait(false);
                return Report(error);
            }

            await Step(InstallState.Validating, "Aprobado por el usuario").ConfigureAwait(false);
            if (!InputValidation.IsPathUnder(req.PackagePath, _verifiedDir) || !File.Exists(req.PackagePath))
                return await Fail("El paquete no está en el almacén de descargas verificadas.").ConfigureAwait(false);
            if (!req.Compatibility.IsInstallable)
                return await Fail("El AI Compatibility Guard bloquea esta instalación.").ConfigureAwait(false);

            await Step(InstallState.BackingUp, "Respaldando el controlador actual").ConfigureAwait(false);
            var (ok, id, detail) = await _backups.BackupDeviceDriverAsync(req.Device, ct).ConfigureAwait(false);
            if (!ok)
                return await Fail("No se instala sin respaldo: " + detail).ConfigureAwait(false);
            backupId = id;

            await Step(InstallState.Installing, detail).ConfigureAwait(false);
            List<string> infs;
            try
            {
                SafeArchiveExtractor.Extract(req.PackagePath, stage, new ExtractionLimits());
                infs = Directory.EnumerateFiles(stage, "*.inf", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToList();
            }
            catch (InvalidDataException ex)
            {
                return await Fail("Paquete rechazado: " + ex.Message).ConfigureAwait(false);
            }
            if (infs.Count == 0)
                return await Fail("El paquete no contiene ningún archivo INF.").ConfigureAwait(false);

            foreach (var inf in infs)
            {
                var add = await _pnp.AddDriverAsync(inf, _stagingDir, ct).ConfigureAwait(false);
                if (add.ExitCode == PnpUtil.RebootRequired) reboot = true;
                else if (add.ExitCode != 0)
                    return await RollBack($"PnPUtil terminó con código {add.ExitCode} al instalar {Path.GetFileName(inf)}.").ConfigureAwait(false);
            }

            await Step(InstallState.VerifyingDevice, reboot ? "Instalado; Windows pide reiniciar" : "Instalado").ConfigureAwait(false);
            var now = await _probe.GetDeviceAsync(req.Device.InstanceId, ct).ConfigureAwait(false);
            var version = now?.Driver?.Version;
            var matches = DriverVersion.TryParse(version, out var have) && DriverVersion.TryParse(req.Candidate.Version, out var want)
                ? have == want
                : string.Equals(version, req.Candidate.Version, StringComparison.OrdinalIgnoreCase);
            if (matches)
            {
                await Step(InstallState.Completed, $"El dispositivo usa la versión {version}.").ConfigureAwait(false);
                return Report($"Controlador {req.Candidate.Version} instalado y verificado.");
            }
            // Until the restart the device may still report the previous driver.
            if (reboot)
            {
                await Step(InstallState.AwaitingRestart, $"El dispositivo aún informa {version ?? "sin controlador"}; se comprobará tras reiniciar.").ConfigureAwait(false);
                return Report($"Controlador {req.Candidate.Version} instalado; reinicia para completar.");
            }
            return await RollBack($"El dispositivo informa la versión {version ?? "(ninguna)"} en lugar de {req.Candidate.Version}.").ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (InstallStateMachine.CanTransition(sm.State, InstallState.Cancelled))
        {
            error = "Cancelado por el usuario";
            await Step(InstallState.Cancelled, error).ConfigureAwait(false);
            return Report(error);
        }
        finally
        {
            if (Directory.Exists(stage))
                Directory.Delete(stage, recursive: true);
        }
    }
}
