using System.Globalization;

namespace IXDABEX.DriverAI.Gaming;

/// <summary>Averages of a measurement; a null average means the counter gave no reading.</summary>
public sealed record PerformanceSummary(double? AvgCpu, double? AvgGpu, double? AvgMemory, int Samples);

/// <summary>
/// Análisis honesto de una medición: solo dice lo que muestran las medias medidas, sin prometer FPS.
/// </summary>
public static class PerformanceAnalysis
{
    public const double HighLoad = 85;

    public static PerformanceSummary Summarize(List<PerformanceSample> samples)
    {
        // Null readings are dropped before averaging. If none are left, NaN stands in for the
        // empty set and becomes null, so [40, null, 60] gives 50 and [null, null] gives null.
        static double? Avg(IEnumerable<double?> v) => v.Where(x => x.HasValue).Select(x => x!.Value).DefaultIfEmpty(double.NaN).Average() is var a && double.IsNaN(a) ? null : a;
        return new PerformanceSummary(Avg(samples.Select(s => s.CpuPercent)), Avg(samples.Select(s => s.GpuPercent)),
                                      Avg(samples.Select(s => s.MemoryUsedPercent)), samples.Count);
    }

    public static IReadOnlyList<string> BottleneckHypotheses(PerformanceSummary s)
    {
        if (s.Samples == 0) return ["Sin muestras: no se puede estimar ningún cuello de botella."];
        var list = new List<string>();
        // Lifted comparisons with null are false, so an unmeasured GPU counts as "not high" and a
        // high CPU average alone still yields the CPU hypothesis.
        if (s.AvgCpu >= HighLoad && !(s.AvgGpu >= HighLoad))
            list.Add($"Posible límite de CPU: el procesador trabaja al {F(s.AvgCpu)} % de media mientras la GPU queda por debajo.");
        if (s.AvgGpu >= HighLoad)
            list.Add($"La GPU trabaja al {F(s.AvgGpu)} % de media: el rendimiento lo marca la tarjeta gráfica (GPU-bound).");
        if (s.AvgMemory >= HighLoad)
            list.Add($"Presión de memoria: la RAM está al {F(s.AvgMemory)} % de uso; cerrar programas en segundo plano puede ayudar.");
        if (list.Count == 0)
            list.Add($"Sin cuello de botella evidente en la medición (CPU {F(s.AvgCpu)} %, GPU {F(s.AvgGpu)} %, RAM {F(s.AvgMemory)} %).");
        // Added after the empty check so that a missing GPU reading does not suppress the "no
        // evident bottleneck" line.
        if (s.AvgGpu is null)
            list.Add("La carga de la GPU no se pudo medir en este equipo, así que no se valora.");
        return list;
    }

    public static string CompareBeforeAfter(PerformanceSummary before, PerformanceSummary after)
        => $"Antes → después: CPU {Change(before.AvgCpu, after.AvgCpu)}, GPU {Change(before.AvgGpu, after.AvgGpu)}, RAM {Change(before.AvgMemory, after.AvgMemory)}.";

    /// <summary>
    /// A zero change gets "+". For 70 → 55 the text reads "70 % → 55 % (−15 puntos)".
    /// </summary>
    private static string Change(double? a, double? b) => a is null || b is null
        ? "sin dato"
        : $"{F(a)} % → {F(b)} % ({(b - a >= 0 ? "+" : "−")}{F(Math.Abs(b.Value - a.Value))} puntos)";

    private static string F(double? v) => v?.ToString("0.#", CultureInfo.CurrentCulture) ?? "—";
}
