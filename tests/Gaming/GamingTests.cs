/*
 * Checks the performance analysis helpers on hand-built samples, and checks that the Windows-only
 * power, sampling and Windows Update tools refuse to run on other systems. S builds a sample with
 * only CPU, GPU and memory load set, so each expected average and hypothesis can be traced by
 * hand. The second test returns at once on Windows, so it only runs the refusal paths elsewhere.
 */
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Gaming;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Tests.Gaming;

public class GamingTests
{
    /// <summary>
    /// The helper takes cpu, gpu, mem, but the constructor call passes mem before gpu; the averages
    /// asserted below (GPU 40, memory 55) depend on that mapping.
    /// </summary>
    private static PerformanceSample S(double? cpu, double? gpu, double? mem) => new(DateTimeOffset.Now, cpu, mem, gpu, null, null, null);

    [Fact]
    public void Analysis_names_the_bottleneck_the_averages_show_and_compares_runs()
    {
        // Missing readings are skipped rather than counted as zero: CPU (90+96)/2 = 93, GPU uses
        // its one reading 40, memory (50+60)/2 = 55, and Samples still counts both.
        var cpuBound = PerformanceAnalysis.Summarize([S(90, 40, 50), S(96, null, 60)]);
        Assert.Equal((93.0, 40.0, 55.0, 2), (cpuBound.AvgCpu, cpuBound.AvgGpu, cpuBound.AvgMemory, cpuBound.Samples));
        Assert.Contains("CPU", Assert.Single(PerformanceAnalysis.BottleneckHypotheses(cpuBound)));

        // At 99 % GPU and 90 % memory, both the GPU-bound and the memory hypothesis apply, which
        // is why exactly two are expected.
        var gpuBound = PerformanceAnalysis.Summarize([S(50, 99, 90)]);
        var hypotheses = PerformanceAnalysis.BottleneckHypotheses(gpuBound);
        Assert.Equal(2, hypotheses.Count);
        Assert.Contains(hypotheses, h => h.Contains("GPU-bound"));
        Assert.Contains(hypotheses, h => h.Contains("memoria"));

        // With no GPU reading and low CPU, the result must say there is no bottleneck and also say
        // the GPU could not be measured.
        var noGpu = PerformanceAnalysis.BottleneckHypotheses(PerformanceAnalysis.Summarize([S(20, null, 30)]));
        Assert.Contains(noGpu, h => h.Contains("Sin cuello de botella"));
        Assert.Contains(noGpu, h => h.Contains("no se pudo medir"));
        Assert.Contains("Sin muestras", Assert.Single(PerformanceAnalysis.BottleneckHypotheses(PerformanceAnalysis.Summarize([]))));

        // The CPU-bound run is "before" and the GPU-bound run is "after", so the sentence carries
        // CPU 93 → 50 and GPU 40 → 99.
        var sentence = PerformanceAnalysis.CompareBeforeAfter(cpuBound, gpuBound);
        Assert.Contains("93 % → 50 %", sentence);
        Assert.Contains("GPU 40 % → 99 %", sentence);
    }

    [Fact]
    public async Task Windows_only_tools_fail_off_Windows_as_their_callers_expect()
    {
        if (OperatingSystem.IsWindows()) return;
        // A fresh file name per run, so the later check that no state file exists cannot be thrown
        // off by a file left from another run.
        var state = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        var power = new PowerProfileManager(new SafeProcessRunner(), state);
        await Assert.ThrowsAsync<FileNotFoundException>(() => power.ApplyAsync(PowerProfile.Gaming));
        Assert.False((await power.RestorePreviousAsync()).Ok);
        Assert.False(File.Exists(state));
        Assert.False(new PerformanceSampler().IsSupported);

        // NoAudit throws on any write, so this call returns its not-available report without
        // writing to the audit log.
        var report = await WindowsUpdateDriverInstaller.InstallAsync(["wu:0c5b4d2e-9f3a-4d38-8b0e-1f2a3b4c5d6e"], new NoAudit(), "test");
        Assert.Contains("no está disponible", report.Error);
        Assert.Empty(report.Items);
        // Items is copied back before comparing because record equality compares a list property
        // by reference, not by contents.
        Assert.Equal(report, WindowsUpdateDriverInstaller.Deserialize(WindowsUpdateDriverInstaller.Serialize(report)) with { Items = report.Items });
    }

    private sealed class NoAudit : IAuditLog
    {
        public Task WriteAsync(string actor, string action, string target, string result, string? detail = null, CancellationToken ct = default)
            => throw new InvalidOperationException("nothing is installed, so nothing is audited");
        public Task<IReadOnlyList<AuditEntry>> ReadRecentAsync(int max, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<AuditEntry>>([]);
    }
}
