/*
 * Builds the view models for two dashboard pages and two small records they display. The AI
 * optimization page fills an observable list of insights from three sources: repeated event-log
 * entries, errors that cluster after driver-change events, and findings from the last scan kept in
 * the shared AppState. After each run it refreshes a per-classification summary, and it starts an
 * analysis on navigation when the list is empty. The automation page reads every setting from
 * AppState.Settings and writes it through SettingsService, clamping the numeric ones, then raises
 * change notifications so bindings show the stored value.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Core.Settings;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.NeuralEngine;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

public sealed record TabModel(DriverTab Tab, string Label);

public sealed record Insight(string Kind, string Title, string Detail)
{
    /// <summary>
    /// Kind must match exactly: "Confirmado" gets the error brush, "Advertencia" the warning brush,
    /// and any other kind, "Hipótesis" included, falls to the violet brush.
    /// </summary>
    public System.Windows.Media.Brush Brush => Kind switch
    {
        "Confirmado" => DashboardViewModel.Res("Ixdabex.Error"),
        "Advertencia" => DashboardViewModel.Res("Ixdabex.Warn"),
        _ => DashboardViewModel.Res("Ixdabex.AiViolet"),
    };
}

/// <summary>Optimización IA: insights explicables (transparencia — nunca se inventa una certeza).</summary>
public sealed partial class AiOptimizationViewModel : PageViewModel
{
    private readonly AppState _state;
    private readonly INeuralDataSource _data;
    private readonly NavigationService _nav;

    public AiOptimizationViewModel(AppState state, INeuralDataSource data, NavigationService nav)
    {
        _state = state; _data = data; _nav = nav;
        Insights = new ObservableCollection<Insight>();
    }

    public override string Title => "Optimización IA";
    public override string Subtitle => "Update Intelligence · IA Predictiva (advertencias e hipótesis, nunca certezas)";
    public ObservableCollection<Insight> Insights { get; }
    /// <summary>
    /// Counts scanned items per compatibility classification, skipping items with no compatibility
    /// result, and joins the counts with " · ". With no scan, or a scan whose items are all
    /// unclassified, it returns one of two fallback texts instead.
    /// </summary>
    public string Classification
    {
        get
        {
            if (_state.LastScan is not { } s) return "Sin analizar";
            var text = string.Join(" · ", s.Items.Where(i => i.Compatibility is not null).GroupBy(i => i.Compatibility!.Classification)
                .Select(g => $"{g.Key}: {g.Count()}"));
            return string.IsNullOrEmpty(text) ? "Sin candidatos del catálogo" : text;
        }
    }

    [RelayCommand]
    private async Task Analyze()
    {
        // IsBusy is set before the fetch, and the finally block clears it and refreshes
        // Classification even if the fetch throws; the exception itself is not caught here.
        IsBusy = true;
        Insights.Clear();
        try
        {
            // Fetches at most 500 events from the last 14 days; every later rule works only on
            // this sample.
            var events = await _data.GetEventsAsync(TimeSpan.FromDays(14), 500);
            // Groups by provider and event id and keeps pairs seen at least 3 times. The most
            // frequent come first, with at most 8 insights, and the detail text is the message of
            // the first event in each group.
            foreach (var repeated in events.GroupBy(e => (e.Provider, e.EventId)).Where(g => g.Count() >= 3).OrderByDescending(g => g.Count()).Take(8))
                Insights.Add(new Insight("Advertencia", $"Evento repetitivo: {repeated.Key.Provider} #{repeated.Key.EventId} ({repeated.Count()} veces en 14 días)",
                    repeated.First().Message));

            // Hipótesis por correlación temporal cambio→problema (explícitamente no causal).
            var changes = events.Where(e => e.Provider.Contains("UserPnp", StringComparison.OrdinalIgnoreCase) || e.Provider.Contains("WindowsUpdateClient", StringComparison.OrdinalIgnoreCase)).ToList();
            // Failures are Error or Crítico events that are not themselves change events, so a
            // failing update entry is not counted against its own change.
            var failures = events.Where(e => e.Level is "Error" or "Crítico" && !changes.Contains(e)).ToList();
            foreach (var change in changes.Take(10))
            {
                // Counts only failures strictly after the change and less than 3 days later.
                // Example: errors at +1 day and +2.5 days give 2 and produce an insight, while an
                // error at exactly +3 days is excluded. Only the first 10 changes in returned
                // order are checked.
                var after = failures.Count(f => f.At > change.At && f.At - change.At < TimeSpan.FromDays(3));
                if (after >= 2)
                    Insights.Add(new Insight("Hipótesis", $"Posible regresión tras un cambio de controlador ({change.At.LocalDateTime:g})",
                        $"{after} errores en los 3 días siguientes. Correlación temporal, no prueba causalidad. Cambio: {change.Message}"));
            }

            if (_state.LastScan is { } scan)
            {
                foreach (var item in scan.Items.Where(i => i.Device.HasProblem).Take(10))
                    Insights.Add(new Insight("Confirmado", $"{item.Device.Name}: código de problema {item.Device.ProblemCode}", "Informado por Windows en el último análisis."));
                // Unlike the other scan sections, known issues are not capped. Catalog-confirmed
                // issues become warnings and unconfirmed ones hypotheses.
                foreach (var item in scan.Items.Where(i => i.BestCandidate?.KnownIssues.Count > 0))
                    foreach (var issue in item.BestCandidate!.KnownIssues)
                        Insights.Add(new Insight(issue.Confirmed ? "Advertencia" : "Hipótesis",
                            "Problema conocido en candidato para " + item.Device.Name + ": " + issue.Title,
                            $"Severidad {issue.Severity} · {(issue.Confirmed ? "confirmado por el catálogo" : "no confirmado")}"));
                // The detail joins only the checks whose own outcome is Caution, so checks that
                // passed are left out of the text.
                foreach (var item in scan.Items.Where(i => i.Compatibility?.Classification == CompatibilityClass.Caution).Take(10))
                    Insights.Add(new Insight("Advertencia", "Riesgo de compatibilidad: " + item.Device.Name,
                        string.Join("; ", item.Compatibility!.Checks.Where(c => c.Outcome == CompatibilityClass.Caution).Select(c => c.Detail))));
            }
            // The placeholder keeps the list non-empty, which also stops OnNavigatedTo from
            // re-running the analysis on later visits.
            if (Insights.Count == 0)
                Insights.Add(new Insight("Hipótesis", "Sin patrones relevantes en los datos disponibles", "Esto no garantiza la ausencia de problemas futuros."));
        }
        finally { IsBusy = false; OnPropertyChanged(nameof(Classification)); }
    }

    [RelayCommand]
    private void OpenUpdater() => _nav.Navigate(Route.DriverUpdater);

    public override void OnNavigatedTo(object? parameter)
    {
        OnPropertyChanged(nameof(Classification));
        // Fire-and-forget: earlier results stay until the user runs the analysis again.
        if (Insights.Count == 0) _ = Analyze();
    }
}

/// <summary>Automatización del panel: modos de autopilot + mantenimiento programado (opt-in, nada oculto).</summary>
public sealed class AutomationViewModel : PageViewModel
{
    private readonly AppState _state;
    private readonly SettingsService _settings;

    public AutomationViewModel(AppState state, SettingsService settings)
    {
        _state = state; _settings = settings;
        Modes = Enum.GetValues<AutopilotMode>();
    }

    public override string Title => "Automatización";
    public override string Subtitle => "AI Autopilot · actualizaciones automáticas solo con consentimiento (opt-in)";
    public IReadOnlyList<AutopilotMode> Modes { get; }

    public AutopilotMode Mode
    {
        get => _state.Settings.Autopilot;
        // The getter reads AppState.Settings rather than a local field, so the notifications make
        // bindings re-read whatever Update stored. ModeDescription is raised too because it
        // derives from Mode.
        set { _settings.Update(s => s.Autopilot = value); OnPropertyChanged(); OnPropertyChanged(nameof(ModeDescription)); }
    }

    public bool ScheduledScan
    {
        get => _state.Settings.ScheduledScanEnabled;
        set { _settings.Update(s => s.ScheduledScanEnabled = value); OnPropertyChanged(); }
    }

    public int IntervalHours
    {
        get => _state.Settings.ScheduledScanIntervalHours;
        // Example: 2 is stored as 6 and 1000 as 720; the binding then shows the clamped value.
        set { _settings.Update(s => s.ScheduledScanIntervalHours = Math.Clamp(value, 6, 720)); OnPropertyChanged(); }
    }

    public int WindowStart
    {
        get => _state.Settings.MaintenanceWindowStartHour;
        // Hours are clamped to 0–23, and the end hour is not required to be later than the start
        // hour.
        set { _settings.Update(s => s.MaintenanceWindowStartHour = Math.Clamp(value, 0, 23)); OnPropertyChanged(); }
    }

    public int WindowEnd
    {
        get => _state.Settings.MaintenanceWindowEndHour;
        set { _settings.Update(s => s.MaintenanceWindowEndHour = Math.Clamp(value, 0, 23)); OnPropertyChanged(); }
    }

    public bool AutoUpdates
    {
        // The getter reads SilentUpdateEffective while the setter goes through SetSilentUpdate, so
        // the control shows the effective value after the call, which need not equal the value
        // requested.
        get => _state.Settings.SilentUpdateEffective;
        set { _settings.SetSilentUpdate(value); OnPropertyChanged(); }
    }

    /// <summary>
    /// Every mode other than the three named ones falls to the scheduled-maintenance text.
    /// </summary>
    public string ModeDescription => Mode switch
    {
        AutopilotMode.Manual => "Manual: IXDABEX no ejecuta nada sin que lo inicies.",
        AutopilotMode.Assisted => "Asistido: IXDABEX sugiere acciones y alertas; tú decides cada una.",
        AutopilotMode.Supervised => "Supervisado: análisis y comprobaciones programadas; las instalaciones requieren tu autorización (las de riesgo elevado, una por una).",
        _ => "Mantenimiento programado: en la ventana definida se instalan solo candidatos «Recomendado» con respaldo previo, si diste consentimiento.",
    };

    public string SchedulerNote =>
        "Los escaneos programados se ejecutan mientras IXDABEX está abierto (también minimizado). La programación desde el servicio en segundo plano está pendiente para una próxima fase.";
}
