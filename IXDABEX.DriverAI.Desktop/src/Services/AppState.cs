/*
 * Holds the app's shared, observable state: settings, the last scan and its live progress, health,
 * license, assistant and service status, backup and event figures, window visibility and unread
 * notifications. Each field marked ObservableProperty gets a generated property that raises change
 * notifications, so views bound to one instance see updates. AnimationsActive has no backing field
 * and is computed from settings and window visibility, so the two change hooks at the end re-raise
 * it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using IXDABEX.DriverAI.Core.Health;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Core.Notifications;
using IXDABEX.DriverAI.Core.Settings;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Hardware;
using IXDABEX.DriverAI.Licensing;

namespace IXDABEX.DriverAI.Desktop.Services;

public sealed partial class AppState : ObservableObject
{
    public AppState(INotificationCenter notifications)
    {
        Notifications = notifications;
    }

    public INotificationCenter Notifications { get; }

    [ObservableProperty]
    private AppSettings _settings = new();

    [ObservableProperty]
    private ScanResult? _lastScan;

    /// <summary>
    /// Starts as NotAnalyzed with no components, so bindings have a report before the first
    /// analysis.
    /// </summary>
    [ObservableProperty]
    private HealthReport _health = new(null, HealthState.NotAnalyzed, false, Array.Empty<HealthComponent>());

    [ObservableProperty]
    private LicenseStatus? _license;

    [ObservableProperty]
    private AssistantStatus _assistantStatus = AssistantStatus.NotConfigured;

    /// <summary>
    /// Null means availability is not yet known, which is distinct from false.
    /// </summary>
    [ObservableProperty]
    private bool? _serviceAvailable;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private ScanStage _scanStage = ScanStage.WaitingForAnalysis;

    [ObservableProperty]
    private double? _scanPercent;

    [ObservableProperty]
    private string _scanMessage = "Esperando análisis";

    [ObservableProperty]
    private DateTimeOffset? _lastScanAt;

    [ObservableProperty]
    private DateTimeOffset? _lastBackupAt;

    [ObservableProperty]
    private bool _backupStatusKnown;

    /// <summary>
    /// Null means the count is unknown rather than zero.
    /// </summary>
    [ObservableProperty]
    private int? _criticalEvents7d;

    [ObservableProperty]
    private bool _isWindowVisible = true;

    [ObservableProperty]
    private int _unreadNotifications;

    [ObservableProperty]
    private IReadOnlyList<GameComponent> _gameComponents = Array.Empty<GameComponent>();

    [ObservableProperty]
    private IReadOnlyList<GhostDevice> _ghostDevices = Array.Empty<GhostDevice>();

    [ObservableProperty]
    private bool _extrasKnown;

    public bool AnimationsActive =>
        Settings.AnimationsEnabled && !Settings.LowPowerMode && IsWindowVisible;

    public ObservableCollection<string> ActiveOperations { get; } = [];

    /// <summary>
    /// This hook runs only when the assigned AppSettings differs from the current one.
    /// AnimationsActive is refreshed by assigning settings, not by changing the existing instance.
    /// </summary>
    partial void OnSettingsChanged(AppSettings value) => OnPropertyChanged(nameof(AnimationsActive));

    partial void OnIsWindowVisibleChanged(bool value) => OnPropertyChanged(nameof(AnimationsActive));
}
