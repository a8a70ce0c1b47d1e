/*
 * Samples performance every 2 seconds on a dispatcher timer, but only while the sampler is
 * supported. The timer runs when Start is called or the window becomes visible, and it stops when
 * the window is hidden. Each tick samples on the thread pool, adds the result to an observable
 * collection trimmed to the newest 90, and raises Sampled. Every 30th sample is also written to
 * the repository.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Gaming;

namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>
/// Muestreo de rendimiento en vivo con historial en memoria y persistencia ligera cada minuto.
/// Solo sondea mientras la ventana está visible y deja de hacerlo al ocultarla (bandeja).
/// </summary>
public sealed class PerformanceMonitorService
{
    /// <summary>
    /// 90 points × 2 s interval = 180 s of history.
    /// </summary>
    public const int MaxPoints = 90; // 3 min a 2 s

    private readonly PerformanceSampler _sampler;
    private readonly PerformanceRepository _repo;
    private readonly AppState _state;
    private readonly DispatcherTimer _timer;
    private int _tick;

    public PerformanceMonitorService(PerformanceSampler sampler, PerformanceRepository repo, AppState state)
    {
        _sampler = sampler;
        _repo = repo;
        _state = state;
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += async (_, _) => await TickAsync();
        // After the first Start, only visibility changes start or stop the timer.
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(AppState.IsWindowVisible)) return;
            if (state.IsWindowVisible && _sampler.IsSupported) _timer.Start();
            else _timer.Stop();
        };
    }

    public ObservableCollection<PerformanceSample> Samples { get; } = new();
    public PerformanceSample? Latest => Samples.Count > 0 ? Samples[^1] : null;
    public bool IsSupported => _sampler.IsSupported;
    public event EventHandler? Sampled;

    public void Start()
    {
        if (_sampler.IsSupported) _timer.Start();
    }

    private async Task TickAsync()
    {
        // The sample is taken off the UI thread. The await resumes on the dispatcher, so Samples
        // is always changed on the UI thread.
        var s = await Task.Run(_sampler.Sample);
        Samples.Add(s);
        while (Samples.Count > MaxPoints) Samples.RemoveAt(0);

        // At 2 s per tick, 30 ticks means one write per minute. The write is fire-and-forget and
        // is not awaited.
        if (++_tick % 30 == 0)
            _ = Task.Run(() => _repo.Add(s.At, s.CpuPercent, s.MemoryUsedPercent, s.GpuPercent, s.DiskActivePercent));

        // Raised after trimming, so Latest already returns the new sample.
        Sampled?.Invoke(this, EventArgs.Empty);
    }
}
