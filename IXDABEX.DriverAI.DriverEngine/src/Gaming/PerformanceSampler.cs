using System.Diagnostics;
using System.Runtime.Versioning;

namespace IXDABEX.DriverAI.Gaming;

/// <summary>One reading of the system's load. A null value means the counter is not available.</summary>
public sealed record PerformanceSample(DateTimeOffset At, double? CpuPercent, double? MemoryUsedPercent, double? GpuPercent,
                                       double? DiskActivePercent, double? MemoryUsedGb, double? MemoryTotalGb);

/// <summary>Lee CPU, memoria, GPU y disco de los contadores de rendimiento de Windows.</summary>
public sealed class PerformanceSampler
{
    /// <summary>
    /// Counters and the _gpu cache are shared between calls, so every sample is taken under this
    /// lock.
    /// </summary>
    private readonly object _gate = new();
    private PerformanceCounter? _cpu, _availableMb, _disk;
    private readonly Dictionary<string, PerformanceCounter?> _gpu = new(StringComparer.Ordinal);

    public bool IsSupported => OperatingSystem.IsWindows();

    public PerformanceSample Sample()
    {
        if (!OperatingSystem.IsWindows())
            return new PerformanceSample(DateTimeOffset.Now, null, null, null, null, null, null);
        lock (_gate) return SampleWindows();
    }

    [SupportedOSPlatform("windows")]
    private PerformanceSample SampleWindows()
    {
        // A rate counter's first read is always 0, so counters are kept and reused between samples.
        _cpu ??= Open("Processor", "% Processor Time", "_Total");
        _availableMb ??= Open("Memory", "Available MBytes", "");
        _disk ??= Open("PhysicalDisk", "% Idle Time", "_Total");

        // Total memory comes from the GC's view of the machine. Used memory is total minus
        // available: 16 GB total with 4096 MB available gives 12 GB and 75 %.
        double? totalGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0;
        // Floors at 0 in case the counter reports more available memory than the GC total.
        double? usedGb = Read(_availableMb) is { } mb ? Math.Max(0, totalGb.Value - mb / 1024.0) : null;
        return new PerformanceSample(
            DateTimeOffset.Now,
            Clamp(Read(_cpu)),
            usedGb is null ? null : Clamp(100.0 * usedGb / totalGb),
            Clamp(GpuLoad()),
            Read(_disk) is { } idle ? Clamp(100 - idle) : null,
            usedGb,
            totalGb);
    }

    [SupportedOSPlatform("windows")]
    private static PerformanceCounter? Open(string category, string counter, string instance)
    {
        try
        {
            var c = new PerformanceCounter(category, counter, instance, readOnly: true);
            // Primes the rate counter so the first real Read returns a rate instead of the initial
            // 0.
            c.NextValue();
            return c;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // An unavailable counter becomes null. The ??= callers try to open it again on the
            // next sample.
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static double? Read(PerformanceCounter? c)
    {
        try { return c?.NextValue(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>The busiest GPU engine type (3D, copy, video…), summed over its engines.</summary>
    [SupportedOSPlatform("windows")]
    private double? GpuLoad()
    {
        try
        {
            if (!PerformanceCounterCategory.Exists("GPU Engine")) return null;
            var instances = new PerformanceCounterCategory("GPU Engine").GetInstanceNames().ToHashSet(StringComparer.Ordinal);
            // Disposes and forgets counters whose instance is no longer listed, so the cache only
            // holds live instances.
            foreach (var gone in _gpu.Keys.Where(k => !instances.Contains(k)).ToList())
            {
                _gpu[gone]?.Dispose();
                _gpu.Remove(gone);
            }
            var byType = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var instance in instances)
            {
                if (!_gpu.TryGetValue(instance, out var counter))
                    _gpu[instance] = counter = Open("GPU Engine", "Utilization Percentage", instance);
                var type = instance[(instance.LastIndexOf("engtype_", StringComparison.Ordinal) + 1)..];
                // Engines of the same type are summed. For example, two 3D engines at 30 and 25
                // give 55 for that type.
                if (Read(counter) is { } v) byType[type] = byType.GetValueOrDefault(type) + v;
            }
            // The busiest type wins, for example 3D 55 against video 10 gives 55. With no readable
            // engine the result is null.
            return byType.Count == 0 ? null : byType.Values.Max();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps null as null, and caps summed GPU loads that exceed 100.
    /// </summary>
    private static double? Clamp(double? v) => v is null ? null : Math.Clamp(v.Value, 0, 100);
}
