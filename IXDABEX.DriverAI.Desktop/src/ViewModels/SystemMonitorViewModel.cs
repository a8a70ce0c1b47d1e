/*
 * Shows live CPU, GPU, RAM and disk figures from a performance monitor service. Each Sampled event
 * rebuilds the four chart series from the service's stored samples and raises change notices for
 * the four text properties, which read only the latest sample. Export writes the same stored
 * samples to a new CSV file after a feature check and a save dialog.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.Gaming;
using IXDABEX.DriverAI.Licensing;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>
/// "Monitoreo" en vivo: CPU / RAM / GPU / disco reales (contadores de
/// rendimiento de Windows). Donde el sistema no entrega un valor indicamos
/// que no está disponible — nunca un valor inventado.
/// </summary>
public sealed partial class SystemMonitorViewModel : PageViewModel
{
    private readonly PerformanceMonitorService _perf;
    private readonly DialogService _dialogs;
    private readonly NavigationService _nav;

    public ObservableCollection<double> Cpu { get; } = new();
    public ObservableCollection<double> Gpu { get; } = new();
    public ObservableCollection<double> Ram { get; } = new();
    public ObservableCollection<double> Disk { get; } = new();

    public SystemMonitorViewModel(
        PerformanceMonitorService perf, DialogService dialogs, NavigationService nav)
    {
        _perf = perf;
        _dialogs = dialogs;
        _nav = nav;
        // Charts and texts update only through this handler.
        perf.Sampled += (_, _) => Refresh();
    }

    public override string Title => "Monitoreo del sistema";
    public override string Subtitle => "Performance Monitor · mediciones reales de contadores de Windows";

    public string CpuText => Fmt(_perf.Latest?.CpuPercent);
    public string GpuText => Fmt(_perf.Latest?.GpuPercent);
    /// <summary>
    /// Both used and total must be present; for example, 7.84 and 15.9 give "7.8 / 15.9 GB".
    /// </summary>
    public string RamText => _perf.Latest?.MemoryUsedGb is { } u && _perf.Latest.MemoryTotalGb is { } t
        ? $"{u:0.0} / {t:0.0} GB" : "No disponible";
    public string DiskText => Fmt(_perf.Latest?.DiskActivePercent);

    public string Support => _perf.IsSupported
        ? "Muestreo cada 2 s (se pausa con la ventana minimizada)."
        : "Los contadores de rendimiento requieren Windows.";

    /// <summary>
    /// The "0.#" format drops a zero decimal: 42.0 gives "42 %" and 42.37 gives "42.4 %".
    /// </summary>
    private static string Fmt(double? v) => v is null ? "No disponible" : $"{v:0.#} %";

    private void Refresh()
    {
        Sync(Cpu, s => s.CpuPercent);
        Sync(Gpu, s => s.GpuPercent);
        // The chart plots RAM as a percentage, while RamText shows gigabytes.
        Sync(Ram, s => s.MemoryUsedPercent);
        Sync(Disk, s => s.DiskActivePercent);

        OnPropertyChanged(nameof(CpuText));
        OnPropertyChanged(nameof(GpuText));
        OnPropertyChanged(nameof(RamText));
        OnPropertyChanged(nameof(DiskText));
    }

    private void Sync(ObservableCollection<double> c, Func<PerformanceSample, double?> f)
    {
        // Each sample rebuilds the whole series, and null readings are skipped, so a series can
        // hold fewer points than there are samples.
        c.Clear();
        foreach (var v in _perf.Samples.Select(f).Where(v => v.HasValue))
            c.Add(v!.Value);
    }

    /// <summary>Exporta el historial en memoria a CSV (requiere la función de exportar informes).</summary>
    [RelayCommand]
    private void Export()
    {
        if (!_nav.RequireFeature(Feature.Reports, "Exportar informe de rendimiento"))
            return;
        var path = _dialogs.PickSaveFile("CSV (*.csv)|*.csv", $"ixdabex-rendimiento-{DateTime.Now:yyyyMMdd-HHmm}.csv");
        // Cancelling the dialog or choosing a file that already exists writes nothing.
        if (path is null || File.Exists(path)) return;

        var csv = new System.Text.StringBuilder("fecha,cpu,ram,gpu,disco\n");
        foreach (var s in _perf.Samples)
            csv.AppendLine(FormattableString.Invariant($"{s.At:O},{s.CpuPercent},{s.MemoryUsedPercent},{s.GpuPercent},{s.DiskActivePercent}"));
        File.WriteAllText(path, csv.ToString());
    }
}
