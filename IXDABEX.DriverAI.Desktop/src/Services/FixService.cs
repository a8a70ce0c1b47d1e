/*
 * Gathers the app's fixes into confirmed batches: installing newer verified drivers, repairing
 * devices in error, adding missing game components and removing ghost devices. Each public entry
 * point filters its targets and builds operation ids (candidate ids, "comp:", "repair:" or
 * "ghosts"), plus readable effect lines. It passes both to RunAsync, which confirms, runs
 * everything through one elevated call, records results, notifies and starts a rescan. Free users
 * are limited by a daily install counter kept in settings and by a projected health-score ceiling.
 * The derived lists are recomputed from AppState on every read, and AppState changes re-raise
 * their notifications.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using IXDABEX.DriverAI.Core.Install;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Gaming;
using IXDABEX.DriverAI.Hardware;
using IXDABEX.DriverAI.Licensing;
using IXDABEX.DriverAI.Core.Health;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Core.Notifications;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>
/// Todo lo que se arregla en un sitio: drivers viejos, dispositivos con error, componentes
/// de juego y dispositivos fantasma. Nunca se tocan discos ni componentes propios de Windows.
/// Crea punto de restauración antes y avisa del resultado.
/// </summary>
public sealed partial class FixService : ObservableObject
{
    private readonly AppState _state;
    /// <summary>
    /// Executes the operation id lists; its report items expose UpdateId, Success, Title and
    /// Message, which RunAsync uses for accounting and for the result dialog.
    /// </summary>
    private readonly WindowsUpdateInstallService _elevated;
    private readonly DialogService _dialogs;
    private readonly NavigationService _nav;
    private readonly ScanCoordinator _scan;
    private readonly SettingsService _settings;
    private readonly FeatureGate _gate;
    private readonly Core.Data.InstallJobRepository _jobs;

    /// <summary>
    /// Free plan limits: at most three driver installs per local calendar day, and a free batch may
    /// not push the projected health score above 70.
    /// </summary>
    public const int FreeDailyInstalls = 3;
    public const int FreeHealthCap = 70;

    public FixService(AppState state, WindowsUpdateInstallService elevated, DialogService dialogs, NavigationService nav, ScanCoordinator scan, SettingsService settings, FeatureGate gate, Core.Data.InstallJobRepository jobs)
    {
        _state = state; _elevated = elevated; _dialogs = dialogs; _nav = nav; _scan = scan; _settings = settings; _gate = gate; _jobs = jobs;
        // Subscribed for the service's lifetime, so the list and limit properties refresh whenever
        // the relevant AppState properties change.
        state.PropertyChanged += OnStateChanged;
    }

    /// <summary>¿Esta maquina tiene IXDABEX DRIVER PRO? (modulo Premium activo)</summary>
    public bool IsPro => _gate.Has(Feature.MultiUpdate);

    /// <summary>
    /// Local date in invariant yyyy-MM-dd form, compared as a string with FreeInstallDay, so a
    /// stored count from an earlier day is simply ignored rather than cleared.
    /// </summary>
    static string Today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Cuantas instalaciones gratis quedan hoy.</summary>
    public int FreeInstallsLeft => _state.Settings.FreeInstallDay == Today
        ? Math.Max(0, FreeDailyInstalls - _state.Settings.FreeInstallsToday) : FreeDailyInstalls;

    /// <summary>Aviso de limite gratis o cuantas quedan, segun el caso.</summary>
    public string FreeLimitText => IsPro ? ""
        : $"IXDABEX DRIVER FREE arregla tus drivers hasta el {FreeHealthCap} % ({FreeInstallsLeft} de {FreeDailyInstalls} instalaciones hoy). Para llegar al 100 %, PRO.";

    /// <summary>
    /// Lowers a count by one and never below zero, leaving null untouched: 1 becomes 0, 0 stays 0.
    /// </summary>
    static int? Dec(int? v) => v.HasValue ? Math.Max(0, v.Value - 1) : v;

    /// <summary>
    /// Recomputes the health score from the last scan as if the given items were already fixed, and
    /// returns null when there is no scan. For each device, the first matching category loses one:
    /// missing driver, then problem codes 12/15/16 as conflicts, then any other problem, then
    /// recommended outdated. DevicesWithIssues also loses one. Items that match no category change
    /// nothing.
    /// </summary>
    private int? ProjectedScore(IEnumerable<DriverScanItem> fixedItems)
    {
        var scan = _state.LastScan;
        if (scan is null) return null;
        var inputs = HealthScoreCalculator.FromScan(scan, _state.LastBackupAt, _state.BackupStatusKnown, _state.CriticalEvents7d);
        // DistinctBy keeps one device listed twice from being subtracted twice.
        foreach (var d in fixedItems.DistinctBy(i => i.Device.InstanceId))
        {
            if (d.Device.IsMissingDriver) inputs = inputs with { MissingDrivers = Dec(inputs.MissingDrivers) };
            else if (d.Device.ProblemCode is 12 or 15 or 16) inputs = inputs with { Conflicts = Dec(inputs.Conflicts) };
            else if (d.Device.HasProblem) inputs = inputs with { DevicesWithErrors = Dec(inputs.DevicesWithErrors) };
            else if (d.IsOutdated && d.Compatibility?.Classification == CompatibilityClass.Recommended) inputs = inputs with { OutdatedRecommended = Dec(inputs.OutdatedRecommended) };
            else continue;
            // Reached only when a category matched, because the final else continues the loop.
            inputs = inputs with { DevicesWithIssues = Dec(inputs.DevicesWithIssues) };
        }
        // The current UTC time is the calculator's reference moment.
        return HealthScoreCalculator.Calculate(inputs, DateTimeOffset.UtcNow).Score;
    }

    /// <summary>Recorta una lista de acciones al cupo gratis y lo anota. Pro: devuelve tal cual.</summary>
    private List<DriverScanItem> LimitForFree(List<DriverScanItem> targets, List<string> notes)
    {
        // Otherwise the list is trimmed greedily in its given order, and trimming stops at the
        // first item that breaks a limit.
        if (IsPro) return targets;
        var kept = new List<DriverScanItem>();
        foreach (var t in targets)
        {
            // The daily quota is re-read on each pass. Example: with 3 left and five targets, the
            // loop stops after three.
            if (kept.Count >= FreeInstallsLeft) break;
            // Stops as soon as adding this item would project above 70, and later items are not
            // tried even if they would score lower. A null projection, meaning no scan, does not
            // block.
            if (ProjectedScore(kept.Append(t)) is { } proj && proj > FreeHealthCap) break;
            kept.Add(t);
        }
        // The note blames the score cap when current health is already at least 70. Otherwise it
        // blames an exhausted daily quota, and failing both it reports how many were kept.
        if (kept.Count < targets.Count)
            notes.Add(_state.Health.Score is { } s && s >= FreeHealthCap
                ? $"Tus drivers ya están al {s} %. IXDABEX DRIVER FREE arregla hasta el {FreeHealthCap} %: para llevarlos al 100 % necesitas IXDABEX DRIVER PRO."
                : FreeInstallsLeft == 0
                ? $"Hoy ya usaste las {FreeDailyInstalls} instalaciones de IXDABEX DRIVER FREE. Con PRO, sin límite."
                : $"IXDABEX DRIVER FREE arregla hasta el {FreeHealthCap} %: hoy se instalan {kept.Count} de {targets.Count}. Con PRO, todos y hasta el 100 %.");
        return kept;
    }

    /// <summary>Contabiliza las instalaciones gratis hechas.</summary>
    private void CountFreeInstalls(int n)
    {
        // Pro users, or runs with no successful driver installs, leave the stored counter as it
        // is.
        if (IsPro || n <= 0) return;
        // A count from an earlier day counts as zero. If 3 were used yesterday and 1 today, the
        // stored value becomes 1 with today's date.
        var used = _state.Settings.FreeInstallDay == Today ? _state.Settings.FreeInstallsToday : 0;
        _settings.Update(s => { s.FreeInstallDay = Today; s.FreeInstallsToday = used + n; });
        // Both are computed properties, so their change notifications must be raised by hand.
        OnPropertyChanged(nameof(FreeInstallsLeft));
        OnPropertyChanged(nameof(FreeLimitText));
    }

    /// <summary>
    /// Last scan items minus the ones the user excluded in settings; the sequence is empty when no
    /// scan exists.
    /// </summary>
    IEnumerable<DriverScanItem> Items => (_state.LastScan?.Items ?? []).Where(i =>
        !_state.Settings.ExcludedDeviceIds.Contains(i.Device.InstanceId));

    /// <summary>
    /// Solo drivers de Windows Update o Catálogo de Microsoft: único criterio de
    /// seguridad que no depende de pulsaciones extra.
    /// </summary>
    public static bool CanInstallDirect(DriverScanItem i)
    {
        // Requires a Microsoft-library candidate plus compatibility that is installable and not
        // manual-only. A null Compatibility fails the property pattern.
        var best = i.BestCandidate;
        return best is not null
               && CompatibilityGuard.IsMicrosoftLibrary(best)
               && i.Compatibility is { IsInstallable: true, ManualOnly: false };
    }

    /// <summary>
    /// Only outdated drivers classified Recommended count as fixable here.
    /// </summary>
    public IReadOnlyList<DriverScanItem> OutdatedDrivers => Items
        .Where(i => i.IsOutdated && i.Compatibility?.Classification == CompatibilityClass.Recommended).ToList();

    /// <summary>Dispositivos con error, más los que no tienen driver.</summary>
    public IReadOnlyList<DriverScanItem> BrokenDevices => Items
        .Where(i => i.Device.Present && (i.Device.HasProblem || i.Device.IsMissingDriver)).ToList();

    /// <summary>
    /// Game components the last detection reported as not installed.
    /// </summary>
    public IReadOnlyList<GameComponent> MissingComponents => _state.GameComponents.Where(c => !c.Installed).ToList();

    public int GhostCount => _state.GhostDevices.Count;

    public int TotalIssues => OutdatedDrivers.Count + BrokenDevices.Count + MissingComponents.Count + GhostCount;

    void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Settings affects exclusions and the free counter, and License affects IsPro, so both
        // trigger the same refresh as the scan data.
        if (e.PropertyName is nameof(AppState.LastScan) or nameof(AppState.GameComponents) or nameof(AppState.GhostDevices) or nameof(AppState.Settings)
            or nameof(AppState.License))
        {
            OnPropertyChanged(nameof(OutdatedDrivers));
            OnPropertyChanged(nameof(BrokenDevices));
            OnPropertyChanged(nameof(MissingComponents));
            OnPropertyChanged(nameof(GhostCount));
            OnPropertyChanged(nameof(TotalIssues));
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(FreeInstallsLeft));
            OnPropertyChanged(nameof(FreeLimitText));
        }
    }

    /// <summary>
    /// Generated observable properties. IsBusy also keeps RunAsync from starting a second run while
    /// one is in progress.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _busyText;

    /// <summary>Instala los drivers seleccionados (solo versiones verificadas de Windows Update / catálogo), con punto de restauración.</summary>
    public async Task InstallDriversAsync(IReadOnlyList<DriverScanItem> targets)
    {
        // Unverified candidates are dropped before the free limiter, so they never use up quota or
        // projection.
        targets = targets.Where(CanInstallDirect).ToList();
        if (targets.Count == 0)
        {
            _dialogs.Info("Nada que instalar", "No hay drivers con una versión verificada lista para instalar.");
            return;
        }
        var notes = new List<string>();
        targets = LimitForFree(targets.ToList(), notes);
        // When the free limits leave nothing, the user is sent to the Pro feature prompt, with the
        // first note as the reason.
        if (targets.Count == 0) { _nav.RequireFeature(Feature.MultiUpdate, notes.FirstOrDefault() ?? "Seguir actualizando drivers"); return; }
        // BestCandidate is non-null here because CanInstallDirect already required it.
        var effects = targets.Select(t => $"{t.Device.Name}: {t.Device.Driver?.Version ?? "sin driver"} → {t.BestCandidate!.Version} ({t.BestCandidate.Source})").ToList();
        effects.Add("Los drivers vienen de Microsoft, con firma verificada. Windows pedirá permiso de administrador.");
        effects.AddRange(notes);
        await RunAsync("Instalar drivers", $"Se instalarán {targets.Count} driver{(targets.Count == 1 ? "" : "s")}.",
            targets.Select(t => t.BestCandidate!.Id).ToList(), effects, RiskLevel.Medium);
    }

    /// <summary>Instala los componentes de juego que faltan.</summary>
    public Task InstallComponentsAsync(IReadOnlyList<GameComponent> comps)
    {
        // An empty selection only shows a message and never reaches the confirmation dialog.
        if (comps.Count == 0)
        {
            _dialogs.Info("Componentes de juego", "Ya tienes todos los componentes que los juegos suelen pedir.");
            return Task.CompletedTask;
        }
        var effects = comps.Select(c => c.Name + ": " + c.Description).ToList();
        effects.Add("Se instalan los paquetes oficiales de Microsoft y NVIDIA con el Instalador de aplicaciones de Windows (winget); .NET 3.5 se activa en Windows. Puede tardar unos minutos.");
        // Each component becomes a "comp:" operation keyed by its Key.
        return RunAsync("Instalar componentes de juego", $"Se instalarán {comps.Count} componente{(comps.Count == 1 ? "" : "s")} que faltan.",
            comps.Select(c => "comp:" + c.Key).ToList(), effects, RiskLevel.Medium);
    }

    public Task CleanGhostsAsync()
    {
        // Ghost cleanup requires the AdvancedDiagnostics feature; a false result from
        // RequireFeature ends the call.
        if (!_nav.RequireFeature(Feature.AdvancedDiagnostics, "Limpiar dispositivos fantasma")) return Task.CompletedTask;
        if (GhostCount == 0)
        {
            _dialogs.Info("Dispositivos fantasma", "No hay dispositivos fantasma que limpiar.");
            return Task.CompletedTask;
        }
        // Lists at most eight names and summarises the rest; with 11 ghosts, that is eight names
        // plus "… y 3 más".
        var effects = _state.GhostDevices.Take(8).Select(g => g.Name + " (" + g.ClassName + ")").ToList();
        if (GhostCount > 8) effects.Add($"… y {GhostCount - 8} más");
        effects.Add("Son dispositivos que ya no están conectados. Si vuelves a conectar alguno, Windows lo instala de nuevo. Nunca se tocan discos, procesador ni componentes del sistema.");
        // A single "ghosts" operation covers every ghost device.
        return RunAsync("Limpiar dispositivos fantasma", $"Se quitarán {GhostCount} entradas de dispositivos que ya no existen.",
            new List<string> { "ghosts" }, effects, RiskLevel.Medium);
    }

    /// <summary>Instala el driver a los dispositivos con error; lo que no puede arreglarse se reinicia.</summary>
    public Task FixDeviceErrorsAsync()
    {
        // Device repair sits behind the same AdvancedDiagnostics gate as ghost cleanup.
        if (!_nav.RequireFeature(Feature.AdvancedDiagnostics, "Arreglar errores de dispositivos")) return Task.CompletedTask;
        var broken = BrokenDevices;
        if (broken.Count == 0)
        {
            _dialogs.Info("Errores de dispositivos", "Ningún dispositivo tiene errores ahora mismo.");
            return Task.CompletedTask;
        }
        // The procedure and effect lists are built in step, one effect line per procedure.
        var (procedures, effects) = DeviceErrorOps(broken);
        return RunAsync("Arreglar errores de dispositivos", $"{broken.Count} dispositivo{(broken.Count == 1 ? "" : "s")} con error.", procedures, effects, RiskLevel.Medium);
    }

    /// <summary>Arregla lo que se pueda hacer sin driver externo: drivers verificados, reinicio de dispositivo y detección de hardware.</summary>
    private static (List<string> procedures, List<string> effects) DeviceErrorOps(IReadOnlyList<DriverScanItem> broken)
    {
        // Each device gets a verified driver install if one exists. Failing that, a device with a
        // problem code gets a restart. A device that only lacks a driver gets no individual
        // operation.
        var procedures = new List<string>();
        var effects = new List<string>();
        foreach (var d in broken)
        {
            if (CanInstallDirect(d))
            {
                procedures.Add(d.BestCandidate!.Id);
                effects.Add(d.Device.Name + ": instalar driver " + d.BestCandidate.Version);
            }
            else if (d.Device.HasProblem && InputValidation.IsDeviceInstanceId(d.Device.InstanceId))
            {
                procedures.Add("repair:pnp-restart-device@" + d.Device.InstanceId);
                effects.Add(d.Device.Name + ": reiniciar el dispositivo");
            }
        }
        // Always appended, so the result is never empty even when no device qualified.
        procedures.Add("repair:pnp-scan-hardware");
        effects.Add("Volver a detectar el hardware para que Windows asigne los drivers.");
        return (procedures, effects);
    }

    /// <summary>Ejecuta un procedimiento del catálogo cerrado (id con prefijo "repair:").</summary>
    public Task RunRepairsAsync(string title, string summary, IReadOnlyList<string> procedureIds, IReadOnlyList<string> effects, string? settingsUri = null)
        => RunAsync(title, summary, procedureIds.Select(p => "repair:" + p).ToList(), effects.ToList(), RiskLevel.Medium, settingsUri);

    /// <summary>Arregla todo lo detectado de una vez.</summary>
    public async Task FixAllAsync()
    {
        // Without a scan, one is run first; if it still yields nothing, the method returns
        // silently.
        if (_state.LastScan is null) { await _scan.RunAsync(); if (_state.LastScan is null) return; }

        var procedures = new List<string>();
        var effects = new List<string>();
        var notes = new List<string>();
        // Concatenating and then deduplicating by instance id installs a device that is both
        // outdated and broken only once.
        var drivers = OutdatedDrivers.Concat(BrokenDevices).Where(CanInstallDirect).DistinctBy(i => i.Device.InstanceId).ToList();
        // Only driver installs are limited; components and repairs are not counted against the
        // free plan.
        drivers = LimitForFree(drivers, notes);
        foreach (var d in drivers)
        {
            procedures.Add(d.BestCandidate!.Id);
            effects.Add($"Driver · {d.Device.Name}: {d.Device.Driver?.Version ?? "sin driver"} → {d.BestCandidate!.Version}");
        }
        foreach (var c in MissingComponents)
        {
            procedures.Add("comp:" + c.Key);
            effects.Add("Componente de juego · " + c.Name);
        }

        // Errores de dispositivo y fantasmas: requieren IXDABEX DRIVER PRO.
        var canRepair = _gate.Has(Feature.AdvancedDiagnostics);
        // Devices that only lack a driver, and devices already receiving a driver, are left out of
        // repair.
        var broken = BrokenDevices.Where(b => !drivers.Contains(b) && b.Device.HasProblem).ToList();
        if (broken.Count > 0)
        {
            if (canRepair)
            {
                var (bp, be) = DeviceErrorOps(broken);
                // Keeping only "repair:" operations stops devices trimmed by LimitForFree from
                // returning here as driver installs. The effect filter keeps the matching restart
                // and rescan lines.
                procedures.AddRange(bp.Where(p => p.StartsWith("repair:", StringComparison.Ordinal) ));
                effects.AddRange(be.Where(x => x.Contains("reiniciar", StringComparison.Ordinal) || x.StartsWith("Volver", StringComparison.Ordinal)));
            }
            else notes.Add($"{broken.Count} dispositivo(s) con error: repararlos es de IXDABEX DRIVER PRO.");
        }
        if (GhostCount > 0)
        {
            if (canRepair) { procedures.Add("ghosts"); effects.Add($"Limpiar {GhostCount} dispositivos fantasma"); }
            else notes.Add($"{GhostCount} dispositivos fantasma: limpiarlos es de IXDABEX DRIVER PRO.");
        }

        // If nothing is runnable, the notes explain the Pro limits, or the all-clear message is
        // shown.
        if (procedures.Count == 0)
        {
            _dialogs.Info("Arreglar todo", notes.Count > 0 ? string.Join("\n\n", notes) : "Todo está en orden: no hay drivers viejos, dispositivos con error, componentes que falten ni dispositivos fantasma.");
            return;
        }
        // Limit notes go after the actions so the confirmation dialog shows both.
        effects.AddRange(notes);
        await RunAsync("Arreglar todo", $"IXDABEX DRIVER hará {procedures.Count} arreglo{(procedures.Count == 1 ? "" : "s")} de una vez.", procedures, effects, RiskLevel.Medium);
    }

    private async Task RunAsync(string title, string summary, List<string> ops, List<string> effects, RiskLevel risk, string? after = null)
    {
        // Overlapping runs are refused, not queued.
        if (IsBusy) { _dialogs.Info(title, "Espera a que termine la operación en curso."); return; }

        var restore = _state.Settings.AutoRestorePoint;
        // Added here so every confirmation states whether a restore point will be made.
        effects.Add(restore
            ? "Antes de empezar se crea un punto de restauración (si Protección del sistema está activa)."
            : "No se creará punto de restauración (desactivado en Ajustes).");
        // A cancelled confirmation returns before IsBusy is set.
        if (!_dialogs.Confirm(title, summary, effects, risk, true)) return;

        IsBusy = true;
        BusyText = title + "… (puede tardar unos minutos)";
        try
        {
            // The restore flag is passed through, so the restore point is created inside the same
            // elevated run.
            var report = await _elevated.RunAsync(ops, restore, title);

            // Contabilidad del plan gratis: solo cuentan las instalaciones de drivers hechas.
            // Las que fallan no cuentan.
            var drivers = report.Items.Where(i => i.UpdateId.StartsWith("wu:", StringComparison.Ordinal) || i.UpdateId.StartsWith("cat:", StringComparison.Ordinal)).ToList();
            // Only successful "wu:" and "cat:" items use up free quota; failed ones are not
            // counted.
            var installed = drivers.Count(i => i.Success);
            CountFreeInstalls(installed);
            // Each driver of the run goes to the install history, with the device whose candidate it was.
            foreach (var i in drivers)
                _jobs.Upsert(Guid.NewGuid(), i.Title, Items.FirstOrDefault(s => s.BestCandidate?.Id == i.UpdateId)?.Device.InstanceId ?? "",
                    (i.Success ? InstallState.Completed : InstallState.Failed).ToString(), null, i.Success ? null : i.Message);

            // This success count includes components and repairs, not only drivers.
            var ok = report.Items.Count(i => i.Success);
            var lines = report.Items.Select(i => $"{(i.Success ? "✓" : "✗")} {i.Title}: {i.Message}").ToList();
            // A run-level error is shown above the per-item lines.
            if (report.Error is not null) lines.Insert(0, report.Error);
            if (report.RebootRequired) lines.Add("\nReinicia el equipo para terminar.");

            // Success only when there is no error and every item succeeded; a report with no items
            // and no error also counts as success.
            _state.Notifications.Post(report.Error is null && ok == report.Items.Count ? NotificationSeverity.Success : NotificationSeverity.Warning,
                title, report.Error ?? $"{ok} de {report.Items.Count} hechos.{(report.RebootRequired ? " Reinicio pendiente." : "")}", "Dashboard");

            _dialogs.Info("Resultado: " + title, string.Join("\n", lines));
            // The optional follow-up URI opens only after the result dialog is closed.
            if (after is not null) OpenUri(after);
            // Cada arreglo cambia la foto: sin re-escanear, lo hecho se sigue viendo como
            // problema y la cifra no refleja el estado real.
            if (ok > 0)
                _scan.RunAsync(); // sin await: es una operación propia, no secuenciada con ésta
        }
        finally
        {
            // Runs even if the elevated call throws, so the busy state is always cleared.
            IsBusy = false;
            BusyText = null;
        }
    }

    public static void OpenUri(string uri)
    {
        // UseShellExecute lets the shell open the URI with its registered handler; a
        // Win32Exception is swallowed.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Win32Exception) { /* shell no configurado; los datos ya están mostrados */ }
    }
}
