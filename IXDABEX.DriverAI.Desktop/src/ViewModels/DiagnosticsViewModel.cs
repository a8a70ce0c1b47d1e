/*
 * Runs a diagnostic pass for the selected topic and exposes the results for binding. Run clears
 * the result lists, builds a diagnostic context from the injected data source on a thread-pool
 * task, passes it to DiagnosticEngine.Analyze, and copies findings, limitations and events into
 * observable collections. IsBusy brackets the run and is reset even when building or analysis
 * throws. FindingView turns each finding into a label, a brush and detail text.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Diagnostics.Analysis;
using IXDABEX.DriverAI.NeuralEngine;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>AI Diagnostic Center — dashboard estilo Reliability Monitor, ahora con análisis causal.
/// El acceso a datos y la navegación son <b>interfaces</b> (<see cref="INeuralDataSource"/> y el
/// servicio de navegación). <b>No hay fallback sintético</b>: si no se puede medir, el informe lo
/// declara (limitaciones) y NO inventa hallazgos ni puntuaciones.</summary>
public sealed partial class DiagnosticsViewModel : PageViewModel
{
    private readonly INeuralDataSource data;
    private readonly IXDABEX.DriverAI.Desktop.Services.NavigationService nav;
    private readonly IXDABEX.DriverAI.Core.Abstractions.IClock clock;

    public DiagnosticsViewModel(INeuralDataSource data, IXDABEX.DriverAI.Desktop.Services.NavigationService nav, IXDABEX.DriverAI.Core.Abstractions.IClock clock)
    {
        this.data = data;
        this.nav = nav;
        this.clock = clock;
        // Offers every topic value except Other and CpuInstability, in the order Enum.GetValues
        // returns them.
        Topics = Enum.GetValues<DiagnosticTopic>().Where(t => t != DiagnosticTopic.Other && t != DiagnosticTopic.CpuInstability).ToList();
        Findings = new ObservableCollection<FindingView>();
        Limitations = new ObservableCollection<string>();
        Events = new ObservableCollection<SystemEvent>();
    }

    public override string Title => "Diagnóstico IA";
    public override string Subtitle => "AI Diagnostic Center · evidencias, hipótesis y confianza sustentada";

    public IReadOnlyList<DiagnosticTopic> Topics { get; }
    public ObservableCollection<FindingView> Findings { get; }
    public ObservableCollection<string> Limitations { get; }
    public ObservableCollection<SystemEvent> Events { get; }

    [ObservableProperty] private DiagnosticTopic _topic = DiagnosticTopic.General;
    [ObservableProperty] private string _symptom = "";
    [ObservableProperty] private string _lastRun = "Sin ejecutar";

    [RelayCommand]
    private async Task Run()
    {
        // Clearing happens before the try, so a failed run leaves empty lists rather than results
        // from the previous run.
        IsBusy = true; Findings.Clear(); Limitations.Clear(); Events.Clear();
        try
        {
            // No cancellation token is passed, so a started run cannot be cancelled from here.
            DiagnosticContext ctx = await Task.Run(() => data.BuildDiagnosticContextAsync(Topic, CancellationToken.None));
            DiagnosticReport report = DiagnosticEngine.Analyze(Topic, ctx);
            foreach (DiagnosticFinding f in report.Findings) Findings.Add(new FindingView(f));
            foreach (string l in report.Limitations) Limitations.Add(l);
            // Only the first 150 events are listed, while LastRun reports the full count; with 400
            // events the list shows 150 rows but the text says 400.
            foreach (SystemEvent e in ctx.Events.Take(150)) Events.Add(e);
            LastRun = $"Ejecutado {clock.UtcNow.LocalDateTime:g} · {report.Findings.Count} hallazgos · {ctx.Events.Count} eventos analizados";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand] private void OpenRepair(string? id) => nav.Navigate(IXDABEX.DriverAI.Desktop.Services.Route.Repair, id);
}

/// <summary>Un hallazgo en presentación (etiqueta + color + detalle).</summary>
public sealed record FindingView(DiagnosticFinding Finding)
{
    /// <summary>
    /// Any kind other than Confirmed or Warning falls through to the hypothesis label.
    /// </summary>
    public string KindLabel => Finding.Kind switch { FindingKind.Confirmed => "PROBLEMA CONFIRMADO", FindingKind.Warning => "ADVERTENCIA", _ => "HIPÓTESIS" };
    public System.Windows.Media.Brush KindBrush => Finding.Kind switch { FindingKind.Confirmed => DashboardViewModel.Res("Ixdabex.Error"), FindingKind.Warning => DashboardViewModel.Res("Ixdabex.Warn"), _ => DashboardViewModel.Res("Ixdabex.AiViolet") };
    /// <summary>
    /// Wraps the single finding in a General-topic report with no limitations and formats it again
    /// on every read.
    /// </summary>
    public string Details => LocalRulesEngine.Format(new DiagnosticReport(DiagnosticTopic.General, DateTimeOffset.Now, new[] { Finding }, Array.Empty<string>()));
}
