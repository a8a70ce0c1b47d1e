/*
 * Declares twenty-three named values without explicit numbers, so each takes its zero-based
 * position as an int.
 */
namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>
/// Stable navigation route names.
/// </summary>
public enum Route
{
    /// <summary>
    /// Being zero, Dashboard is also default(Route).
    /// </summary>
    Dashboard,
    DriverUpdater,
    AiOptimization,
    Tools,
    SystemMonitor,
    BackupRestore,
    DownloadCenter,
    Settings,
    Diagnostics,
    Repair,
    Hardware360,
    Gaming,
    Security,
    Automation,
    Offline,
    History,
    Technician,
    MyDevices,
    Account,
    Notifications,
    Assistant,
    Upgrade,
    /// <summary>
    /// Inserting or reordering members renumbers every later one.
    /// </summary>
    MoreApps,
}
