using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>
/// Backup/rollback de drivers: respalda el paquete del driver de un dispositivo
/// y permite restaurarlo a partir del id del backup.
/// </summary>
public interface IDriverBackupProvider
{
    /// <summary>Exporta el paquete del driver del dispositivo. Devuelve (ok, id del backup, mensaje).</summary>
    Task<(bool ok, string? backupId, string detail)> BackupDeviceDriverAsync(DeviceInfo device, CancellationToken ct);

    /// <summary>Restaura un backup.</summary>
    Task<OperationResult> RestoreAsync(string backupId, CancellationToken ct);
}
