/*
 * Backs the dashboard page and keeps none of its displayed values itself; every getter recomputes
 * from the shared AppState, the FixService, the FeatureGate or the settings. The constructor
 * subscribes to PropertyChanged on both AppState and FixService. It re-raises change notifications
 * for the derived properties so bindings refresh when the underlying data moves. Commands hand
 * work to ScanCoordinator, FixService, NavigationService or DialogService. The automation toggles
 * only persist after a feature check passes, and otherwise raise a change so the bound control
 * re-reads the stored value.
 */
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Health;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Core.Settings;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.Licensing;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

public sealed partial class DashboardViewModel : PageViewModel
{
    private readonly ScanCoordinator _scan;
    private readonly SettingsService _settings;
    private readonly DialogService _dialogs;
    private readonly FeatureGate _gate;
    private readonly FixService _fix;

    /// <summary>
    /// Maps long tool titles to the short labels used on the quick-access tiles. Keys must match a
    /// tool title exactly. Any title not listed passes through unchanged, because QuickTools uses
    /// GetValueOrDefault with the title itself as the default.
    /// </summary>
    private static readonly Dictionary<string, string> ShortTitles = new()
    {
        ["Arreglar sin sonido"] = "Sin sonido",
        ["Arreglar micrófono"] = "Micrófono",
        ["Arreglar sin Internet"] = "Sin Internet",
        ["Arreglar Wi-Fi"] = "Wi-Fi",
        ["Reparación profunda de red"] = "Red a fondo",
        ["Arreglar Bluetooth"] = "Bluetooth",
        ["Arreglar impresora"] = "Impresora",
        ["Arreglar cámara"] = "Cámara",
    };

    private readonly ToolsViewModel _tools;

    public DashboardViewModel(AppState state, ScanCoordinator scan, SettingsService settings, DialogService dialogs,
        NavigationService nav, FeatureGate gate, FixService fix, ToolsViewModel tools)
    {
        State = state;
        _scan = scan;
        _settings = settings;
        _dialogs = dialogs;
        Nav = nav;
        _gate = gate;
        _fix = fix;
        _tools = tools;
        // Any AppState change, whatever its property name, refreshes the scan, ring and health
        // properties through OnStateChanged. License and Settings changes also refresh their own
        // groups there.
        state.PropertyChanged += OnStateChanged;
        // La lista de problemas y botones dependen del motor de arreglos, no del AppState.
        fix.PropertyChanged += (_, _) =>
        {
            // Raised for every FixService change without checking which property moved, so each
            // issue count, text and the fix-all state stay in step with the fix engine.
            OnPropertyChanged(nameof(Issues));
            OnPropertyChanged(nameof(Updates));
            OnPropertyChanged(nameof(HasUpdates));
            OnPropertyChanged(nameof(Headline));
            OnPropertyChanged(nameof(FixAllText));
            OnPropertyChanged(nameof(FreeLimitText));
            OnPropertyChanged(nameof(IsFixing));
            OnPropertyChanged(nameof(FixingText));
            OnPropertyChanged(nameof(CanFixAll));
        };
    }

    public FixService Fix => _fix;

    // Progreso del motor de arreglos en el acceso rápido.
    public bool IsFixing => _fix.IsBusy;
    /// <summary>
    /// Mirrors the fix engine's busy text. It only updates through the FixService subscription in
    /// the constructor.
    /// </summary>
    public string FixingText => _fix.BusyText;
    public string FreeLimitText => _fix.FreeLimitText;

    /// <summary>
    /// Guards Headline, SubHeadline, Issues and CanFixAll, which show placeholder content until a
    /// first scan result exists.
    /// </summary>
    private bool HasScan => State.LastScan is not null;

    public string Headline
    {
        get
        {
            // Order matters here: a running scan wins over an old result. The plural suffix
            // follows the count, so 1 gives "Encontramos 1 problema" and 3 gives "Encontramos 3
            // problemas".
            if (State.IsScanning) return "Analizando tus drivers…";
            if (!HasScan) return "Analiza tus drivers";
            var total = _fix.TotalIssues;
            return total == 0 ? "Todo en orden" : $"Encontramos {total} problema{(total == 1 ? "" : "s")}";
        }
    }

    public string SubHeadline
    {
        get
        {
            if (State.IsScanning) return State.ScanMessage;
            if (!HasScan) return "Pulsa el círculo para buscar drivers viejos, dispositivos que fallan y componentes de juegos que faltan.";
            // The null-forgiving operator relies on the HasScan check just above. LastScanText is
            // lowered to fit mid-sentence, so "Hace 5 min" becomes "hace 5 min".
            return $"Último análisis: {LastScanText.ToLowerInvariant()} · {State.LastScan!.Items.Count} dispositivos revisados";
        }
    }

    /// <summary>
    /// All four conditions must hold. Because they span AppState and FixService, both change
    /// handlers raise this property.
    /// </summary>
    public bool CanFixAll => HasScan && !State.IsScanning && _fix.TotalIssues > 0 && !_fix.IsBusy;

    public string FixAllText
    {
        get
        {
            var n = _fix.TotalIssues;
            return n > 0 ? $"Arreglar todo ({n})" : "Arreglar todo";
        }
    }

    // Filas de diagnóstico con su botón de acción.
    public IReadOnlyList<IssueRow> Issues
    {
        get
        {
            // Before any scan the list is empty. After a scan all four rows are always returned,
            // even with zero counts, and IssueRow.HasIssue and its brush tell the view which ones
            // are problems.
            if (!HasScan) return Array.Empty<IssueRow>();
            // Computed once and shared by the "Reparar" and "Limpiar" rows. It is empty when the
            // plan already includes advanced diagnostics.
            var badge = _gate.Has(Feature.AdvancedDiagnostics) ? "" : FeatureGate.BadgeFor(Feature.AdvancedDiagnostics);
            var outdated = _fix.OutdatedDrivers.Count;
            var broken = _fix.BrokenDevices.Count;
            var missing = _fix.MissingComponents.Count;
            // Each row's action lambda reads the FixService lists when it is clicked, not when the
            // row was built. Details name at most three items. Component names are cut at the
            // first " (", and a name without one is kept whole.
            var ghosts = _fix.GhostCount;
            return new[]
            {
                new IssueRow("Drivers", outdated, "Drivers por actualizar",
                    outdated == 0 ? "Todos tus drivers están al día." : "Hay versiones más nuevas y verificadas de los fabricantes.",
                    "Actualizar", "", () => _fix.InstallDriversAsync(_fix.OutdatedDrivers)),
                new IssueRow("Warning", broken, "Dispositivos con error o sin driver",
                    broken == 0 ? "Todos tus dispositivos funcionan." : string.Join(", ", _fix.BrokenDevices.Take(3).Select(x => x.Device.Name)),
                    "Reparar", badge, () => _fix.FixDeviceErrorsAsync()),
                new IssueRow("Gamepad", missing, "Componentes de juego que faltan",
                    !State.ExtrasKnown ? "Buscando…"
                        : missing == 0 ? "DirectX, Visual C++ y .NET 3.5 instalados."
                        : string.Join(", ", _fix.MissingComponents.Take(3).Select(x => x.Name.Split(" (")[0])),
                    "Instalar", "", () => _fix.InstallComponentsAsync(_fix.MissingComponents)),
                new IssueRow("Ghost", ghosts, "Dispositivos fantasma (datos inválidos)",
                    !State.ExtrasKnown ? "Buscando…"
                        : ghosts == 0 ? "No hay restos de dispositivos antiguos." : "Restos de dispositivos que ya no están conectados.",
                    "Limpiar", badge, () => _fix.CleanGhostsAsync()),
            };
        }
    }

    /// <summary>
    /// Takes the first eight tools of the first group. Using `with` gives copies with the shortened
    /// title, so the cards held by ToolsViewModel keep their full titles.
    /// </summary>
    public IReadOnlyList<ToolCard> QuickTools => _tools.Groups[0].Tools.Take(8).Select(t => t with
    {
        Title = ShortTitles.GetValueOrDefault(t.Title, t.Title),
    }).ToList();

    // Drivers con versión instalada frente a la recomendada, para la lista de actualizaciones.
    public IReadOnlyList<UpdateLine> Updates => _fix.OutdatedDrivers.Take(6)
        .Select(i => new UpdateLine(i.Device.Name, i.Device.Driver?.Version ?? "sin driver",
            i.BestCandidate?.Version ?? "—", i.BestCandidate?.Source ?? ""))
        .ToList();

    /// <summary>
    /// Counts every outdated driver, while Updates lists at most six of them.
    /// </summary>
    public bool HasUpdates => _fix.OutdatedDrivers.Count > 0;

    [RelayCommand]
    private Task RunTool(ToolCard t) => t.Run();

    [RelayCommand]
    private Task RunIssue(IssueRow r) => r.Run();

    /// <summary>
    /// Generated as FixAllCommand. It runs the fix engine's whole sequence, and the row buttons
    /// each call a single FixService method.
    /// </summary>
    [RelayCommand]
    private Task FixAll() => _fix.FixAllAsync();

    // Plan actual.
    public bool IsFreePlan => !_gate.Has(Feature.SupervisedAutomation);

    /// <summary>
    /// Passes the return route, so the upgrade page can bring the user back to the dashboard.
    /// </summary>
    [RelayCommand]
    private void Upgrade() => Nav.Navigate(Route.Upgrade,
        new UpgradeRequest(Feature.SupervisedAutomation, Route.Dashboard));

    // Tarjetas de funciones con badge de estado individual (no un bloqueo de toda la app).
    public IReadOnlyList<FeatureCardModel> Features => FeatureDefs.Select(f => f with
    {
        Status = FeatureGate.RequiredFor(f.Route) is { } need && !_gate.Has(need) ? FeatureGate.BadgeFor(need) : "",
    }).ToList();

    /// <summary>
    /// Every card starts with an empty status. Features copies each card and sets the status to the
    /// badge of the feature its route requires, but only when the gate lacks that feature. Routes
    /// with no requirement keep an empty status.
    /// </summary>
    private static readonly FeatureCardModel[] FeatureDefs =
    [
        new("Actualización de drivers con IA", "Detecta drivers ausentes o desactualizados e instala los oficiales de Windows Update.", "AiChip", Route.DriverUpdater, ""),
        new("Drivers para juegos", "Drivers de gráficos al día y Modo Gaming para jugar mejor.", "Gamepad", Route.Gaming, ""),
        new("Reparar drivers con errores", "Encuentra el driver que causa fallos de sonido, red, USB o pantallazos y lo repara.", "Wrench", Route.Repair, ""),
        new("Copia y restauración", "Guarda tus drivers y vuelve atrás si uno nuevo da problemas.", "Layers", Route.BackupRestore, ""),
        new("Drivers sin conexión", "Prepara paquetes verificables para instalar sin Internet.", "Download", Route.Offline, ""),
        new("Mapa de dispositivos", "Todos tus dispositivos con su driver, versión y estado.", "Monitor", Route.Hardware360, ""),
    ];

    /// <summary>
    /// Empty when the plan already includes the feature, so the view shows no badge.
    /// </summary>
    public string AutomationBadge => _gate.Has(Feature.SupervisedAutomation) ? "" : FeatureGate.BadgeFor(Feature.SupervisedAutomation);
    public string GamingBadge => _gate.Has(Feature.GamingAi) ? "" : FeatureGate.BadgeFor(Feature.GamingAi);

    // —— Estado general ——

    public override string Title => "Panel de control";
    public AppState State { get; }
    public NavigationService Nav { get; }

    /// <summary>
    /// Formats the scan time relative to now through Relative. It only updates when AppState raises
    /// a change, so the text does not tick forward by itself.
    /// </summary>
    public string LastScanText => State.LastScanAt is { } t ? Relative(t) : "Sin analizar";
    public string OutdatedText => State.LastScan is { } s ? s.OutdatedCount.ToString(System.Globalization.CultureInfo.CurrentCulture) : "Sin analizar";
    public string StableText => State.LastScan is { } s ? s.StableCount.ToString(System.Globalization.CultureInfo.CurrentCulture) : "Sin analizar";
    public string ProblemText => State.LastScan is { } s ? $"{s.ProblemCount} con problemas" : "";

    public string RingLabel => State.IsScanning
        ? StageLabel(State.ScanStage)
        : "Analiza con IA";

    /// <summary>
    /// While scanning it shows the percent rounded to a whole number, so 42.6 shows as "43%". It
    /// falls back to the scan message when no percent is reported. After a scan it shows the
    /// outcome label.
    /// </summary>
    public string RingSubLabel => State.IsScanning
        ? State.ScanPercent is { } p ? $"{p:0}%" : State.ScanMessage
        : State.LastScan is { } s ? OutcomeLabel(s.Outcome) : "Esperando análisis";

    /// <summary>
    /// A running scan uses the same brush as a risky result. No result, or a cancelled or failed
    /// outcome, falls to the Unknown brush.
    /// </summary>
    public Brush RingBrush => State.IsScanning ? Res("Ixdabex.RedNeon")
        : State.LastScan?.Outcome switch
        {
            ScanOutcome.CompletedClean => Res("Ixdabex.Ok"),
            ScanOutcome.CompletedWithWarnings => Res("Ixdabex.Warn"),
            ScanOutcome.CompletedWithRisks => Res("Ixdabex.RedNeon"),
            _ => Res("Ixdabex.Unknown"),
        };

    /// <summary>
    /// Concurrent execution keeps the command enabled while a scan is awaited. That is what lets a
    /// second click reach the Cancel branch below.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task Scan()
    {
        if (State.IsScanning) { _scan.Cancel(); return; }
        await _scan.RunAsync();
    }

    // Automatizaciones (Pro).
    public bool SmartAiUpdate
    {
        // A stored true still reads as off when the plan lacks the feature, so the toggle reflects
        // what can actually run.
        get => State.Settings.SmartAiUpdate && _gate.Has(Feature.SupervisedAutomation);
        set
        {
            // Only switching on is gated, and switching off always persists. On refusal the change
            // notification makes the toggle re-read its getter, which stays false.
            if (value && !Nav.RequireFeature(Feature.SupervisedAutomation, "Actualización inteligente con IA"))
            { OnPropertyChanged(nameof(SmartAiUpdate)); return; }
            _settings.Update(s => s.SmartAiUpdate = value);
            OnPropertyChanged(nameof(SmartAiUpdate));
        }
    }
    public bool SilentUpdate
    {
        // Reads the effective silent-update value, not a raw flag, and also requires the
        // automation feature.
        get => State.Settings.SilentUpdateEffective && _gate.Has(Feature.SupervisedAutomation);
        set
        {
            if (value && !Nav.RequireFeature(Feature.SupervisedAutomation, "Actualización silenciosa en segundo plano"))
            { OnPropertyChanged(nameof(SilentUpdate)); return; }
            // Saved through its own settings method instead of the generic Update used by the
            // other toggles.
            _settings.SetSilentUpdate(value);
            OnPropertyChanged(nameof(SilentUpdate));
        }
    }
    public bool GamingMode
    {
        get => State.Settings.GamingMode;
        set
        {
            // The save runs without being awaited. SetGamingAsync raises the change notification
            // itself once the save finishes or fails.
            if (value && !Nav.RequireFeature(Feature.GamingAi, "Modo Gaming")) { OnPropertyChanged(nameof(GamingMode)); return; }
            _ = SetGamingAsync(value);
        }
    }

    public bool AutoRestorePoint
    {
        get => State.Settings.AutoRestorePoint;
        // Not gated by any feature. It saves and notifies straight away.
        set { _settings.Update(s => s.AutoRestorePoint = value); OnPropertyChanged(nameof(AutoRestorePoint)); }
    }

    // —— Estado de los drivers ——

    public string HealthScoreText => State.Health.Score is { } s ? s.ToString(System.Globalization.CultureInfo.CurrentCulture) : "—";
    /// <summary>
    /// Partial scores get a suffix, so the label is never mistaken for a full assessment.
    /// </summary>
    public string HealthStateText => State.Health.StateLabel + (State.Health.Partial ? " (parcial)" : "");
    /// <summary>
    /// Maps the 0–100 score to a 0–1 fraction for the gauge, so 80 gives 0.8. A missing score gives
    /// 0.
    /// </summary>
    public double HealthFraction => (State.Health.Score ?? 0) / 100.0;

    public Brush HealthBrush => State.Health.State switch
    {
        HealthState.Excellent => Res("Ixdabex.Ok"),
        HealthState.Good => Res("Ixdabex.Security"),
        HealthState.NeedsAttention => Res("Ixdabex.Warn"),
        HealthState.HighRisk => Res("Ixdabex.Error"),
        _ => Res("Ixdabex.Unknown"),
    };

    public IEnumerable<HealthLine> HealthLines
    {
        get
        {
            // Both a score and a scan result are needed. Otherwise a single prompt line is
            // returned.
            if (State.Health.Score is null || State.LastScan is null)
                return new[] { new HealthLine("Analiza tus drivers para ver su estado") };
            // Excluded items are left out of both the total and the problem count.
            var items = State.LastScan.Items.Where(i => !i.Excluded).ToList();
            // A device counts as a problem when its driver is missing, when it reports a problem,
            // or when it is outdated and the update is classified Recommended. With 20 items and 3
            // problems the first line reads "Drivers correctos: 17 de 20".
            int problems = items.Count(i => i.Device.IsMissingDriver || i.Device.HasProblem
                || (i.IsOutdated && i.Compatibility is { } c && c.Classification == CompatibilityClass.Recommended));
            // Finds a health component by exact name. A component that is absent, unknown or has a
            // non-integer value counts as 0, so its line shows as fine.
            int ComponentValue(string name) => State.Health.Components.FirstOrDefault(n => n.Name == name) is { Known: true } c
                && int.TryParse(c.Value, out var v) ? v : 0;
            int missing = ComponentValue("Drivers que faltan");
            // Errors and conflicts are added into one figure. For example, 2 errors and 1 conflict
            // show as "3 drivers con errores".
            int broken = ComponentValue("Drivers con error") + ComponentValue("Conflictos de drivers");
            int outdated = ComponentValue("Drivers por actualizar");
            var lines = new List<HealthLine>
            {
                new($"Drivers correctos: {items.Count - problems} de {items.Count}", problems == 0),
                new(missing == 0 ? "No falta ningún driver" : $"Faltan {missing} driver{(missing == 1 ? "" : "s")}", missing == 0),
                new(broken == 0 ? "Ningún driver con errores" : $"{broken} driver{(broken == 1 ? "" : "s")} con errores", broken == 0),
                new(outdated == 0 ? "Todos actualizados" : $"{outdated} por actualizar", outdated == 0),
            };
            // Free plans get an extra line marked not-ok that points to PRO. Paid plans get
            // nothing added.
            lines.AddRange(IsFreePlan ? new[] { new HealthLine("Hasta 100 % con PRO", false) } : Array.Empty<HealthLine>());
            return lines;
        }
    }

    // [Ver] desglose de la puntuación.
    [RelayCommand]
    private void ExplainHealth()
    {
        var h = State.Health;
        // Builds one bullet per component with its value, deduction, cap and rule. Components with
        // unknown data are flagged as not deducting.
        var detail = h.Score is null
            ? "El estado de los drivers se calcula tras el primer análisis."
            : "Puntuación = 100 − deducciones (con tope por componente).\n\n"
              + string.Join("\n", h.Components.Select(c =>
                  $"• {c.Name}: {c.Value} → −{c.Deduction} (máx. {c.MaxDeduction}). Regla: {c.Rule}" +
                  (c.Known ? "" : " [dato desconocido, no deduce]")))
              + $"\n\nResultado: {h.Score}/100 · {h.StateLabel}" +
                (h.Partial ? "\nPuntuación parcial: faltan datos de algún componente." : "") +
                "\n\nUmbrales: ≥90 Excelente · ≥75 Bueno · ≥50 Requiere atención · <50 Riesgo elevado.";
        // The closing sentence adds that the score never exceeds the share of devices with a
        // correct driver.
        _dialogs.Info("Cómo se calcula el estado de los drivers", detail + "\n\nNunca supera el porcentaje de dispositivos con su driver correcto.");
    }

    // [Info] de cada opción: alcance, riesgos y permisos (Descripciones).
    [RelayCommand]
    private void ExplainSetting(string key)
    {
        // The key must match an entry in SettingDescriptions.All, because First throws when
        // nothing matches.
        var d = SettingDescriptions.All.First(x => x.Key == key);
        _dialogs.Info(d.Title, $"Alcance: {d.Scope}\n\nRiesgos: {d.Risks}\n\nPermisos: {d.Permissions}" +
            (d.RequiresConsent ? "\n\nRequiere consentimiento explícito." : ""));
    }

    [RelayCommand]
    private void OpenFeature(FeatureCardModel f) => Nav.Navigate(f.Route);

    [RelayCommand]
    private void Go(Route r) => Nav.Navigate(r);

    [RelayCommand]
    private void OpenPredictive() => Nav.Navigate(Route.AiOptimization);

    private async Task SetGamingAsync(bool v)
    {
        // A setting that cannot be saved is told, and the toggle goes back to the stored value.
        try { await _settings.SetGamingModeAsync(v); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { State.Notifications.Post(NotificationSeverity.Warning, "Modo Gaming", ex.Message, null); }
        // Raised after a save and after a handled failure alike, so the toggle re-reads the stored
        // setting in both cases.
        OnPropertyChanged(nameof(GamingMode));
    }

    public string PredictiveSummary => State.LastScan is { } s ? $"Último análisis: {s.ProblemCount} dispositivos con problemas de driver. La IA predictiva vigila si un driver nuevo empieza a fallar después de instalarlo." : "Correlaciona errores recientes, cambios de controladores y problemas conocidos. Ejecuta un análisis para empezar.";

    /// <summary>
    /// State-derived properties are raised on every AppState change, whatever its name. The license
    /// and settings groups below are raised only for those two names.
    /// </summary>
    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(LastScanText));
        OnPropertyChanged(nameof(OutdatedText));
        OnPropertyChanged(nameof(StableText));
        OnPropertyChanged(nameof(ProblemText));
        OnPropertyChanged(nameof(RingLabel));
        OnPropertyChanged(nameof(RingSubLabel));
        OnPropertyChanged(nameof(RingBrush));
        OnPropertyChanged(nameof(HealthScoreText));
        OnPropertyChanged(nameof(HealthStateText));
        OnPropertyChanged(nameof(HealthFraction));
        OnPropertyChanged(nameof(HealthBrush));
        OnPropertyChanged(nameof(HealthLines));
        OnPropertyChanged(nameof(PredictiveSummary));
        OnPropertyChanged(nameof(Headline));
        OnPropertyChanged(nameof(SubHeadline));
        OnPropertyChanged(nameof(CanFixAll));
        OnPropertyChanged(nameof(Issues));
        // A license change can turn gated features on or off, so the badges, cards and gated
        // toggles must re-read the gate.
        if (e.PropertyName == nameof(AppState.License))
        {
            OnPropertyChanged(nameof(IsFreePlan));
            OnPropertyChanged(nameof(Features));
            OnPropertyChanged(nameof(AutomationBadge));
            OnPropertyChanged(nameof(GamingBadge));
            OnPropertyChanged(nameof(SmartAiUpdate));
            OnPropertyChanged(nameof(SilentUpdate));
        }
        // A settings change refreshes all four toggles, including AutoRestorePoint, which the
        // license block leaves out.
        if (e.PropertyName == nameof(AppState.Settings))
        {
            OnPropertyChanged(nameof(SmartAiUpdate));
            OnPropertyChanged(nameof(SilentUpdate));
            OnPropertyChanged(nameof(GamingMode));
            OnPropertyChanged(nameof(AutoRestorePoint));
        }
    }

    /// <summary>
    /// Any stage not listed falls to the last arm, which labels error or cancellation.
    /// </summary>
    public static string StageLabel(ScanStage s) => s switch
    {
        ScanStage.WaitingForAnalysis => "Esperando análisis",
        ScanStage.PreparingEngine => "Preparando motor",
        ScanStage.DetectingHardware => "Detectando hardware",
        ScanStage.AnalyzingDrivers => "Analizando controladores",
        ScanStage.QueryingCatalog => "Consultando catálogo autorizado",
        ScanStage.VerifyingCompatibility => "Verificando compatibilidad",
        ScanStage.AnalyzingRisks => "Analizando riesgos",
        ScanStage.PreparingRecommendations => "Preparando recomendaciones",
        ScanStage.Completed => "Análisis completado",
        _ => "Error o análisis cancelado",
    };

    private static string OutcomeLabel(ScanOutcome o) => o switch
    {
        ScanOutcome.CompletedClean => "Sin problemas identificados",
        ScanOutcome.CompletedWithWarnings => "Con advertencias",
        ScanOutcome.CompletedWithRisks => "Riesgos detectados",
        ScanOutcome.Cancelled => "Cancelado",
        ScanOutcome.Failed => "Error",
        _ => "",
    };

    /// <summary>
    /// Measured against local now and truncated down. 90 minutes ago gives "Hace 1 h", 30 hours
    /// gives "Hace 1 día", and 50 hours gives "Hace 2 días". A time in the future gives a negative
    /// span and reads "Hace un momento".
    /// </summary>
    public static string Relative(DateTimeOffset t)
    {
        var d = DateTimeOffset.Now - t;
        if (d.TotalMinutes < 1) return "Hace un momento";
        if (d.TotalHours < 1) return $"Hace {(int)d.TotalMinutes} min";
        if (d.TotalDays < 1) return $"Hace {(int)d.TotalHours} h";
        return d.TotalDays < 2 ? "Hace 1 día" : $"Hace {(int)d.TotalDays} días";
    }
    /// <summary>
    /// Looks the brush up in the application resources. A missing key or no running Application
    /// falls back to gray.
    /// </summary>
    internal static Brush Res(string key) => (Brush)(Application.Current?.TryFindResource(key) ?? Brushes.Gray);
}

/// <summary>One detected problem in the IA Cockpit, with its origin, what it affects and the action to resolve it.</summary>
public sealed record IssueRow(string IconKey, int Count, string Title, string Detail, string ActionText, string? Badge, Func<Task> Run)
{
    /// <summary>
    /// A zero or negative Count means no issue and uses the Ok brush.
    /// </summary>
    public bool HasIssue => Count > 0;
    public string CountText => Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Uses the same test as HasIssue: a positive count gets the Warn brush and anything else gets
    /// Ok.
    /// </summary>
    public System.Windows.Media.Brush Brush => Count > 0 ? DashboardViewModel.Res("Ixdabex.Warn") : DashboardViewModel.Res("Ixdabex.Ok");
}

/// <summary>Traffic-light health line shown on the dashboard.</summary>
public sealed record HealthLine(string Text, bool? Ok = null)
{
    /// <summary>
    /// A null Ok means the state is unknown and gets its own brush.
    /// </summary>
    public System.Windows.Media.Brush Brush => Ok switch { true => DashboardViewModel.Res("Ixdabex.Ok"), false => DashboardViewModel.Res("Ixdabex.Warn"), _ => DashboardViewModel.Res("Ixdabex.Unknown") };
}

/// <summary>One pending component update for the dashboard health card.</summary>
public sealed record UpdateLine(string Name, string Installed, string Candidate, string Source);
