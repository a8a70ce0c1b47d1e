/*
 * Backs a gaming-performance page. Load fills the detected dependencies and GPU names, then reads
 * the active power plan. Measure takes timed samples, summarizes them and lists bottleneck
 * hypotheses. Measurements pair up as before and after: the first summary is kept and the second
 * is compared with it. Apply and RestorePlan change the power plan and then re-read it. Platform,
 * missing-file and access errors from the power manager become text on the page instead of
 * exceptions.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Gaming;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>AI Gaming Performance: dependencias, meter CPU/GPU/RAM, perfiles de energía y análisis honesto.</summary>
public sealed partial class GamingViewModel : PageViewModel
{
    private readonly PerformanceSampler _sampler;
    private readonly PowerProfileManager _power;
    private readonly IHardwareInventory _inventory;
    private PerformanceSummary? _before;

    public ObservableCollection<GameComponent> Dependencies { get; } = [];
    public ObservableCollection<string> Gpus { get; } = [];
    public ObservableCollection<string> Hypotheses { get; } = [];
    [ObservableProperty] private string _measurement = "Sin medición";
    [ObservableProperty] private string _comparison = "Mide antes y después de aplicar un perfil para comparar.";
    [ObservableProperty] private string _activePlan = "—";

    public GamingViewModel(PerformanceSampler sampler, PowerProfileManager power, IHardwareInventory inventory)
    {
        _sampler = sampler; _power = power; _inventory = inventory;
    }

    public override string Title => "Gaming AI";
    public override string Subtitle => "AI Gaming Performance Center · sin promesas de FPS sin medición";
    public string FpsText => "FPS: no disponible (requiere una fuente compatible como PresentMon; integración pendiente).";

    [RelayCommand]
    private async Task Load()
    {
        Dependencies.Clear();
        foreach (var d in GameComponents.Detect()) Dependencies.Add(d);
        Gpus.Clear();
        if (_inventory.IsSupported)
            foreach (var g in (await _inventory.GetComponentsAsync()).Where(c => c.Category == DeviceCategory.Gpu))
                Gpus.Add($"{g.Name} · controlador {g.DriverVersion ?? "—"}");
        // The placeholder also covers an unsupported inventory, so the list is never empty.
        if (Gpus.Count == 0) Gpus.Add("GPU no detectada o plataforma no compatible.");
        await RefreshPlan();
    }

    private async Task RefreshPlan()
    {
        try
        {
            var plans = await _power.ListAsync();
            ActivePlan = plans.FirstOrDefault(p => p.Active).Name ?? "—";
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or FileNotFoundException or UnauthorizedAccessException)
        { ActivePlan = "No disponible"; }
    }

    [RelayCommand]
    private async Task Measure()
    {
        IsBusy = true;
        try
        {
            Measurement = "Midiendo durante 30 s…";
            var samples = new List<PerformanceSample>();
            // Fifteen samples two seconds apart take about 30 s, as the message says. Each Sample
            // call runs through Task.Run, off the calling thread.
            for (var i = 0; i < 15; i++)
            {
                samples.Add(await Task.Run(_sampler.Sample));
                await Task.Delay(2000);
            }
            var summary = PerformanceAnalysis.Summarize(samples);
            Measurement = $"CPU media {summary.AvgCpu?.ToString("0.#") ?? "—"} % · GPU media {summary.AvgGpu?.ToString("0.#") ?? "—"} % · RAM media {summary.AvgMemory?.ToString("0.#") ?? "—"} % ({summary.Samples} muestras)";
            Hypotheses.Clear();
            foreach (var h in PerformanceAnalysis.BottleneckHypotheses(summary)) Hypotheses.Add(h);
            // An odd-numbered run stores its summary. The next run compares against that summary
            // and then clears it, so a third run starts a new pair.
            if (_before is null) _before = summary;
            else { Comparison = PerformanceAnalysis.CompareBeforeAfter(_before, summary); _before = null; }
        }
        // Reset in finally, so a failed measurement does not leave the page busy.
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task Apply(string? profile)
    {
        // The command parameter must name a PowerProfile member. Parsing happens before the try,
        // so a bad name is not turned into a status message.
        var p = Enum.Parse<PowerProfile>(profile!);
        try
        {
            var (_, message) = await _power.ApplyAsync(p);
            StatusMessage = message;
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or FileNotFoundException or UnauthorizedAccessException)
        { StatusMessage = ex.Message; }
        // The plan is re-read even after a caught error, so the shown plan follows whatever the
        // system now reports.
        await RefreshPlan();
    }

    [RelayCommand]
    private async Task RestorePlan()
    {
        try
        {
            var (_, message) = await _power.RestorePreviousAsync();
            StatusMessage = message;
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or FileNotFoundException or UnauthorizedAccessException)
        { StatusMessage = ex.Message; }
        await RefreshPlan();
    }

    public override void OnNavigatedTo(object? parameter)
    {
        // Loads only while Dependencies is empty, so coming back to the page keeps earlier
        // results. The returned task is not awaited.
        if (Dependencies.Count == 0) _ = Load();
    }
}
