/*
 * Defines the repair vocabulary: an interface for host-level actions, namely creating a restore
 * point, restoring one backup by id, and backing up everything. It also lists the areas a repair
 * targets and the kinds of operation a repair step can perform.
 */
namespace IXDABEX.DriverAI.Diagnostics.Repair;

/// <summary>Operaciones de host que requieren el backend (restore point, respaldo masivo).</summary>
public interface IRepairHostActions
{
    /// <summary>
    /// Each action returns a success flag paired with a message and accepts a cancellation token.
    /// </summary>
    Task<(bool ok, string msg)> CreateRestorePointAsync(string description, CancellationToken ct);
    Task<(bool ok, string msg)> RestoreBackupAsync(string backupId, CancellationToken ct);
    Task<(bool ok, string msg)> BackupAllAsync(CancellationToken ct);
}

public enum RepairCategory
{
    Audio, Microphone, WiFi, Ethernet, Dns, Dhcp, Bluetooth, Usb, Gpu, Displays, Printers,
    Cameras, Services, Power, Sleep, Storage, WindowsComponents, GameDependencies, PnpErrors, DriverRecovery
}

public enum RepairOpKind
{
    RestartService, StartService, RestartDevice, DisableDevice, EnableDevice, ScanHardwareChanges,
    FlushDns, ReleaseRenewIp, ResetWinsock, ResetTcpIp, ClearPrintQueue, RunSfc, RunDismRestoreHealth,
    SetPowerPlan, OpenSettings, RestoreDriverBackup, CreateRestorePoint, ResyncTime, BackupAllDrivers, GuidanceOnly,
}
