using System.Runtime.InteropServices;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Diagnostics;
using IXDABEX.DriverAI.Diagnostics.Analysis;
using IXDABEX.DriverAI.NeuralEngine;

namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>Fuente de datos REAL de la IA: el inventario vivo del equipo, los errores del sistema y las
/// últimas acciones, para que la IA analice con datos verdaderos y no con un modelo fijo.</summary>
public sealed class DesktopNeuralDataSource : INeuralDataSource
{
    private readonly IHardwareInventory _inventory;
    private readonly AppState _state;
    private readonly EventLogCollector _events;
    private readonly IAuditLog _audit;
    /// <summary>
    /// Device list and its read time form a two-minute cache shared by every caller. MinValue makes
    /// the first call always read.
    /// </summary>
    private IReadOnlyList<DeviceInfo>? _cache;
    private DateTimeOffset _cacheAt = DateTimeOffset.MinValue;

    public DesktopNeuralDataSource(IHardwareInventory inventory, AppState state, EventLogCollector events, IAuditLog audit)
    { _inventory = inventory; _state = state; _events = events; _audit = audit; }

    public async Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken ct)
    {
        // When the inventory is unsupported, an empty list is returned and the cache is left
        // untouched.
        if (!_inventory.IsSupported) return Array.Empty<DeviceInfo>();
        // Reuse window: a list read at 10:00:00 is returned until 10:02:00 and re-read after that.
        if (_cache != null && DateTimeOffset.UtcNow - _cacheAt < TimeSpan.FromMinutes(2)) return _cache;
        _cache = await _inventory.GetDevicesAsync(ct);
        _cacheAt = DateTimeOffset.UtcNow;
        return _cache;
    }

    public ScanResult? LastScan => _state.LastScan;

    /// <summary>
    /// ReadRecent is synchronous, so Task.Run keeps it off the caller's thread. The token only
    /// stops the work if it is cancelled before the task starts.
    /// </summary>
    public Task<IReadOnlyList<SystemEvent>> GetEventsAsync(TimeSpan window, int max, CancellationToken ct)
        => Task.Run<IReadOnlyList<SystemEvent>>(() => _events.ReadRecent(window, max, null, maxLevel: 3), ct);

    /// <summary>
    /// Each audit entry becomes one line of "date · action · target · result". The date is in local
    /// time with the short general pattern.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetHistoryAsync(int max, CancellationToken ct)
        => (await _audit.ReadRecentAsync(max, ct))
            .Select(a => $"{a.At.LocalDateTime:g} · {a.Action} · {a.Target} · {a.Result}").ToList();

    /// <summary>
    /// Recopila todo lo medible del equipo según el tema, tolerante a fallos: si algo no se puede leer,
    /// el diagnóstico lo declara y no inventa datos.
    /// </summary>
    public async Task<DiagnosticContext> BuildDiagnosticContextAsync(DiagnosticTopic topic, CancellationToken ct)
    {
        IReadOnlyList<DeviceInfo> devices = Array.Empty<DeviceInfo>();
        // This starts from IsSupported and drops to false only on the three listed exceptions. Any
        // other exception from the read reaches the caller.
        var devicesKnown = _inventory.IsSupported;
        try { devices = await GetDevicesAsync(ct); }
        catch (Exception ex) when (ex is PlatformNotSupportedException or UnauthorizedAccessException or COMException)
        { devicesKnown = false; }

        // Fallos del sistema: 30 días de eventos; resto de temas: 7 días.
        var window = topic == DiagnosticTopic.BlueScreen ? TimeSpan.FromDays(30) : TimeSpan.FromDays(7);
        // Capped at 400 entries. For BlueScreen, up to 100 more are appended below, so the list
        // can hold up to 500.
        var recent = await GetEventsAsync(window, 400, ct);
        // Para fallos del sistema se añaden eventos críticos de todo el registro.
        IReadOnlyList<SystemEvent> critical = topic == DiagnosticTopic.BlueScreen
            ? _events.ReadRecent(window, 100, new[] { "BugCheck", "Microsoft-Windows-WER-SystemErrorReporting", "Microsoft-Windows-Kernel-Power" }, maxLevel: 4)
            : Array.Empty<SystemEvent>();
        // The count is reported only on Windows. Elsewhere it is null rather than zero.
        var minidumps = EventLogCollector.ListMinidumps();
        return new DiagnosticContext
        {
            Devices = devices,
            DevicesKnown = devicesKnown,
            Events = recent.Concat(critical).ToList(),
            EventsKnown = _events.IsSupported,
            Services = ServiceStateReader.Read(),
            MinidumpCount = OperatingSystem.IsWindows() ? minidumps.Count : null,
            Now = DateTimeOffset.Now
        };
    }

    public async Task<bool> VerifyOperationAsync(string operationId, CancellationToken ct)
    {
        // Drop the cache so verification sees the state after the operation, not a list up to two
        // minutes old.
        _cache = null;
        var devices = await GetDevicesAsync(ct);
        // An empty list counts as failure. Otherwise it fails only if a present device with a
        // problem has an InstanceId contained in operationId, ignoring case.
        return devices.Count > 0 && !devices.Any(d => d.HasProblem && d.Present
            && operationId.Contains(d.InstanceId, StringComparison.OrdinalIgnoreCase));
    }
}
