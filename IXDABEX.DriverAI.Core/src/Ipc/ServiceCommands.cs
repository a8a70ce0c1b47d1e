using System.Text.Json.Nodes;

namespace IXDABEX.DriverAI.Core.Ipc;

/// <summary>Command names of the driver service protocol, one place so UI and service agree.</summary>
public static class ServiceCommands
{
    /// <summary>Health check.</summary>
    public const string Ping = "ping";

    /// <summary>System status.</summary>
    public const string GetStatus = "status";

    /// <summary>Create a Windows restore point.</summary>
    public const string CreateRestorePoint = "restore-point.create";

    /// <summary>Back up every driver package.</summary>
    public const string BackupAllDrivers = "backup.all";

    /// <summary>Restore a backup.</summary>
    public const string RestoreBackup = "backup.restore";

    /// <summary>Verify a backup.</summary>
    public const string VerifyBackup = "backup.verify";

    /// <summary>Install a driver.</summary>
    public const string InstallDriver = "driver.install";

    /// <summary>Restart a device.</summary>
    public const string RestartDevice = "device.restart";

    /// <summary>Run a repair action.</summary>
    public const string RunRepair = "repair.run";

    /// <summary>Rescan devices.</summary>
    public const string ScanDevices = "device.scan";

    /// <summary>Read recent minidump summaries.</summary>
    public const string ReadMinidumps = "diagnostics.minidumps";

    /// <summary>Cancel a running operation.</summary>
    public const string Cancel = "operation.cancel";

    /// <summary>Import a backup.</summary>
    public const string ImportBackup = "backup.import";

    /// <summary>List available backups.</summary>
    public const string ListBackups = "backup.list";

    /// <summary>List restore points.</summary>
    public const string ListRestorePoints = "restore-point.list";

    /// <summary>All commands of the protocol.</summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Ping, GetStatus, CreateRestorePoint, BackupAllDrivers, RestoreBackup, VerifyBackup,
        InstallDriver, RestartDevice, RunRepair, ScanDevices, ReadMinidumps, Cancel,
        ImportBackup, ListBackups, ListRestorePoints,
    };

    /// <summary>Commands treated as privileged.</summary>
    public static readonly IReadOnlySet<string> Privileged = new HashSet<string>(StringComparer.Ordinal)
    {
        CreateRestorePoint, BackupAllDrivers, RestoreBackup, InstallDriver, RestartDevice,
        RunRepair, ScanDevices, ImportBackup,
    };
}

/// <summary>Request frame on the driver service pipe.</summary>
public sealed record PipeRequest(
    Guid Id,
    string Command,
    JsonObject Parameters,
    string? ApprovalToken = null);
