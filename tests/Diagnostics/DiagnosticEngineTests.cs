/*
 * Feeds hand-built contexts into the static DiagnosticEngine and checks the report it returns. A
 * report holds ordered findings, each with kind, evidence text, cause, risk and suggested repair
 * ids, and it lists limitations for inputs that could not be read. The Event and Device helpers
 * build the inputs, and the fixed Now makes event windows reproducible. Suggested ids are
 * cross-checked against RepairCatalog. The last test checks that the collectors return empty
 * results instead of throwing off Windows.
 */
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Diagnostics;
using IXDABEX.DriverAI.Diagnostics.Analysis;
using IXDABEX.DriverAI.Diagnostics.Repair;

namespace IXDABEX.DriverAI.Tests.Diagnostics;

public sealed class DiagnosticEngineTests
{
    /// <summary>
    /// Fixed reference instant; every event time is an offset from it, so window checks never
    /// depend on the real clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 20, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Every event is an Error in the System log; only provider, id, time and message vary.
    /// </summary>
    private static SystemEvent Event(string provider, int id, DateTimeOffset at, string message = "evento") =>
        new(at, "System", provider, id, "Error", message);

    /// <summary>
    /// The name is derived from the id, e.g. id "1" gives "Dispositivo 1"; problem becomes the
    /// ProblemCode the engine maps to labels and repairs.
    /// </summary>
    private static DeviceInfo Device(string id, DeviceCategory category, int problem) =>
        new() { InstanceId = id, Name = "Dispositivo " + id, Category = category, ProblemCode = problem };

    [Fact]
    public void WiFi_device_problem_stopped_service_and_repeated_drops_give_findings_with_catalog_repairs()
    {
        // Three faults at once: problem code 10 on the Wi-Fi device, WlanSvc stopped, and three
        // 8003 events at Now, -1 h and -2 h.
        var ctx = new DiagnosticContext
        {
            Now = Now,
            Devices = [Device("PCI\\VEN_8086&DEV_2723\\1", DeviceCategory.WiFi, 10)],
            Services = new Dictionary<string, string> { ["WlanSvc"] = "Stopped" },
            Events = Enumerable.Range(0, 3).Select(i => Event("Microsoft-Windows-WLAN-AutoConfig", 8003, Now.AddHours(-i))).ToList(),
        };

        var report = DiagnosticEngine.Analyze(DiagnosticTopic.WiFi, ctx);

        Assert.Empty(report.Limitations);
        Assert.Equal(Now, report.CreatedAt);
        // Findings come as device problem, stopped service, then repeated drops; the indexes below
        // rely on that order.
        Assert.Equal(3, report.Findings.Count);
        var device = report.Findings[0];
        Assert.Equal(FindingKind.Confirmed, device.Kind);
        Assert.Equal("CM_PROB_FAILED_START 10 en PCI\\VEN_8086&DEV_2723\\1", device.Evidence.Single().Description);
        Assert.Equal("El dispositivo no puede iniciarse.", device.ProbableCause);
        Assert.Equal(["pnp-restart-device", "drv-restore-backup"], device.SuggestedRepairIds);
        Assert.Equal(["wifi-restart-service"], report.Findings[1].SuggestedRepairIds);
        var drops = report.Findings[2];
        Assert.Equal(FindingKind.Warning, drops.Kind);
        Assert.Equal(3, drops.Evidence.Count);
        Assert.Equal(["net-flush-dns", "net-renew-ip", "wifi-restart-adapter"], drops.SuggestedRepairIds);
        // Every id the engine suggests is a procedure of the closed catalog.
        Assert.All(report.Findings.SelectMany(f => f.SuggestedRepairIds), id => Assert.NotNull(RepairCatalog.Find(id)));
    }

    [Fact]
    public void Empty_unreadable_context_reports_its_limitations_and_a_low_confidence_placeholder()
    {
        // With DevicesKnown and EventsKnown false, the blue-screen topic yields three limitations:
        // inventory, event logs and minidumps.
        var report = DiagnosticEngine.Analyze(DiagnosticTopic.BlueScreen,
            new DiagnosticContext { Now = Now, DevicesKnown = false, EventsKnown = false });

        Assert.Equal(3, report.Limitations.Count);
        Assert.StartsWith("No se pudo leer el inventario", report.Limitations[0]);
        Assert.StartsWith("No se pudieron leer los registros", report.Limitations[1]);
        Assert.Contains("Minidump", report.Limitations[2]);
        var only = Assert.Single(report.Findings);
        Assert.Equal(ConfidenceLevel.Low, only.Confidence);
        Assert.Empty(only.SuggestedRepairIds);
    }

    /// <summary>
    /// Each row gives a problem code, the label expected in the evidence and the expected repair
    /// ids joined by commas; code 2 has no named label, so the evidence uses the generic Código.
    /// </summary>
    [Theory]
    [InlineData(22, "CM_PROB_DISABLED", "pnp-enable-device")]
    [InlineData(28, "CM_PROB_FAILED_INSTALL", "pnp-scan-hardware,drv-find-authorized")]
    [InlineData(43, "CM_PROB_FAILED_POST_START", "pnp-restart-device,drv-restore-backup")]
    [InlineData(14, "CM_PROB_NEED_RESTART", "sys-restart-required")]
    [InlineData(52, "CM_PROB_UNSIGNED_DRIVER", "drv-find-authorized")]
    [InlineData(2, "Código", "pnp-restart-device,pnp-scan-hardware")]
    public void Problem_codes_map_to_their_label_and_repairs(int code, string label, string repairs)
    {
        var report = DiagnosticEngine.Analyze(DiagnosticTopic.General,
            new DiagnosticContext { Now = Now, Devices = [Device("USB\\VID_1\\2", DeviceCategory.Usb, code)] });

        var f = Assert.Single(report.Findings);
        Assert.Equal($"{label} {code} en USB\\VID_1\\2", f.Evidence.Single().Description);
        Assert.Equal(repairs.Split(','), f.SuggestedRepairIds);
        // A code missing from the table still gets a recommendation.
        Assert.NotEmpty(Assert.Single(f.Recommendations));
        // Only the unsigned-driver code 52 expects Medium risk; every other row expects Low.
        Assert.Equal(code == 52 ? RiskLevel.Medium : RiskLevel.Low, f.Risk);
    }

    [Fact]
    public void Network_drops_need_three_events_and_audio_changes_count_only_within_fourteen_days()
    {
        var wifi = new DeviceInfo { InstanceId = "PCI\\W", Name = "Wi-Fi", Category = DeviceCategory.WiFi };
        // Two 5005 events fall short of the three a drop finding needs, so no adapter restart is
        // suggested.
        var two = DiagnosticEngine.Analyze(DiagnosticTopic.WiFi, new DiagnosticContext
        {
            Now = Now, Devices = [wifi],
            Events = [Event("Netwtw10", 5005, Now), Event("Netwtw10", 5005, Now)],
        });
        Assert.DoesNotContain(two.Findings, f => f.SuggestedRepairIds.Contains("wifi-restart-adapter"));

        var speaker = new DeviceInfo { InstanceId = "HDAUDIO\\1", Name = "Altavoces", Category = DeviceCategory.Audio };
        // The events are 15 and 13 days old; only the 13-day one is inside the fourteen-day
        // window, so it is the hypothesis's single piece of evidence.
        var audio = DiagnosticEngine.Analyze(DiagnosticTopic.Audio, new DiagnosticContext
        {
            Now = Now, Devices = [speaker],
            Events =
            [
                Event("Microsoft-Windows-UserPnp", 20001, Now.AddDays(-15), "Realtek Audio instalado"),
                Event("Microsoft-Windows-UserPnp", 20001, Now.AddDays(-13), "Realtek Audio actualizado"),
            ],
        });
        var change = Assert.Single(audio.Findings, f => f.Kind == FindingKind.Hypothesis);
        Assert.Equal("Realtek Audio actualizado", Assert.Single(change.Evidence).Description);
        Assert.Equal(["audio-open-sound-settings", "drv-restore-backup"], change.SuggestedRepairIds);
    }

    [Fact]
    public void Services_topic_reports_each_known_non_running_service_with_its_repair()
    {
        // Stopped Spooler and paused W32Time count as not running and Audiosrv is skipped; the
        // unknown OtroServicio still gets a finding, but with no repair, giving three findings.
        var report = DiagnosticEngine.Analyze(DiagnosticTopic.Services, new DiagnosticContext
        {
            Now = Now,
            Services = new Dictionary<string, string>
            {
                ["Spooler"] = "Stopped", ["W32Time"] = "Paused", ["Audiosrv"] = "Running", ["OtroServicio"] = "Stopped",
            },
        });

        Assert.Equal(3, report.Findings.Count);
        Assert.Equal(["print-restart-spooler"], report.Findings.Single(f => f.Problem.Contains("Spooler")).SuggestedRepairIds);
        Assert.Equal(["time-resync"], report.Findings.Single(f => f.Problem.Contains("W32Time")).SuggestedRepairIds);
        Assert.Empty(report.Findings.Single(f => f.Problem.Contains("OtroServicio")).SuggestedRepairIds);
    }

    [Fact]
    public void Off_windows_the_collectors_report_nothing_instead_of_failing()
    {
        // On Windows the collectors read the real system, so assertions run only on other
        // platforms.
        if (OperatingSystem.IsWindows()) return;
        Assert.Empty(ServiceStateReader.Read());
        Assert.Empty(new EventLogCollector().ReadRecent(TimeSpan.FromDays(7)));
        Assert.Empty(EventLogCollector.ListMinidumps());
    }
}
