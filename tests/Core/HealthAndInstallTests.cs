/*
 * Tests the health score rules, the install state machine, log redaction and driver version
 * comparison. A fixed Now keeps date-based deductions repeatable. The Item helper builds one
 * scanned device with a unique instance id and an installed driver, plus an optional problem code,
 * a signed flag and, if asked, a candidate newer than the installed driver. The tests pin exact
 * numbers and states, so any change to a deduction, a cap or an allowed transition shows up here.
 */
using IXDABEX.DriverAI.Core.Health;
using IXDABEX.DriverAI.Core.Install;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Core.Text;

namespace IXDABEX.DriverAI.Tests.Core;

public class HealthAndInstallTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

    private static DriverScanItem Item(int problem = 0, bool? signed = true, bool newer = false) => new()
    {
        Device = new DeviceInfo { InstanceId = "PCI\\X\\" + Guid.NewGuid(), Name = "Dev", ProblemCode = problem,
                                  Driver = new InstalledDriver { InfName = "oem1.inf", Version = "1.0", Provider = "P", IsSigned = signed } },
        Compatibility = newer ? new CompatibilityResult { CandidateId = "c", DeviceInstanceId = "d", IsNewerThanInstalled = true } : null,
    };

    [Fact]
    public void Score_from_a_scan_deducts_per_issue_and_caps_by_device_ratio()
    {
        var scan = new ScanResult
        {
            ScanId = Guid.NewGuid(), Outcome = ScanOutcome.CompletedWithWarnings,
            Items = [Item(), Item(), Item(problem: 28), Item(signed: false), Item(newer: true)],
        };
        // Only the first two of the five items have no problem code, no unsigned driver and no
        // newer candidate, which gives the 2 of 5 healthy devices in the comment below.
        var report = HealthScoreCalculator.Calculate(HealthScoreCalculator.FromScan(scan, Now.AddDays(-2), true, 0), Now);

        // missing 10 + unsigned 5 + outdated recommended 4 = 19 → 81, then capped by 2 of 5 healthy devices → 40.
        Assert.Equal(40, report.Score);
        Assert.Equal(HealthState.HighRisk, report.State);
        Assert.False(report.Partial);
    }

    [Fact]
    public void Score_rules_not_analyzed_unknown_counts_and_basic_cap()
    {
        // Default inputs are not analyzed, and a Failed scan also produces inputs marked as not
        // analyzed.
        Assert.Equal(HealthState.NotAnalyzed, HealthScoreCalculator.Calculate(new HealthInputs(), Now).State);
        Assert.False(HealthScoreCalculator.FromScan(new ScanResult { ScanId = Guid.NewGuid(), Outcome = ScanOutcome.Failed }, null, false, null).Analyzed);

        // Only the missing count is set and the other counts stay unset. The result is pinned at
        // 50 and flagged Partial.
        var partial = HealthScoreCalculator.Calculate(new HealthInputs { Analyzed = true, MissingDrivers = 7 }, Now);
        Assert.Equal(50, partial.Score);
        Assert.True(partial.Partial);

        // With every count at zero, LimitToBasic with 80 brings the score to 80. It records the 20
        // lost points on the component named FullVerificationName, and the state is still Good.
        var basic = HealthScoreCalculator.LimitToBasic(HealthScoreCalculator.Calculate(new HealthInputs
        {
            Analyzed = true, MissingDrivers = 0, DevicesWithErrors = 0, Conflicts = 0, UnsignedDrivers = 0, OutdatedRecommended = 0,
        }, Now), 80);
        Assert.Equal(80, basic.Score);
        Assert.Equal(HealthState.Good, basic.State);
        Assert.Equal(20, basic.Components.Single(c => c.Name == HealthScoreCalculator.FullVerificationName).Deduction);

        // A known backup 40 days old costs 5 points, taking 100 to 95. With every count and the
        // backup status known, the report is not partial.
        var stale = HealthScoreCalculator.Calculate(new HealthInputs
        {
            Analyzed = true, MissingDrivers = 0, DevicesWithErrors = 0, Conflicts = 0, UnsignedDrivers = 0, OutdatedRecommended = 0,
            BackupStatusKnown = true, LastDriverBackup = Now.AddDays(-40),
        }, Now);
        Assert.Equal(95, stale.Score);
        Assert.False(stale.Partial);
    }

    [Fact]
    public void Install_state_machine_allows_the_install_path_and_refuses_skips()
    {
        var m = new InstallStateMachine(() => Now);
        // Each of the six moves follows from the one before, and each is recorded in History.
        foreach (var s in new[] { InstallState.AwaitingApproval, InstallState.Validating, InstallState.BackingUp,
                                  InstallState.Installing, InstallState.VerifyingDevice, InstallState.Completed })
            m.MoveTo(s);
        Assert.True(m.IsTerminal);
        Assert.Equal(6, m.History.Count);

        var other = new InstallStateMachine();
        // Pending cannot jump to Installing or Completed: TryMoveTo returns false and MoveTo
        // throws, and neither changes State or History.
        Assert.False(other.TryMoveTo(InstallState.Installing));
        Assert.Throws<InvalidOperationException>(() => other.MoveTo(InstallState.Completed));
        Assert.Equal(InstallState.Pending, other.State);
        Assert.Empty(other.History);
        // Failed may lead to a rollback, while RolledBack cannot restart installation.
        Assert.True(InstallStateMachine.CanTransition(InstallState.Failed, InstallState.RollbackRequired));
        Assert.False(InstallStateMachine.CanTransition(InstallState.RolledBack, InstallState.Installing));
    }

    [Fact]
    public void Redactor_removes_personal_data_and_secrets()
    {
        // The second argument lists extra words to redact, here the machine name, which becomes
        // [REDACTADO]. The user folder name, bearer token, email, token= value, sk- key, IP and
        // MAC each get their own placeholder.
        var text = PrivacyRedactor.Redact(
            @"C:\Users\maria\log.txt Authorization: Bearer opaque42xyz mail ana@example.com token=abc123 sk-ABCDEFGHIJKLMNOPQRS ip 192.168.1.20 mac 00:1A:2B:3C:4D:5E host PC-MARIA",
            ["PC-MARIA"]);

        Assert.Contains(@"C:\Users\[USUARIO]", text);
        Assert.Contains("[EMAIL]", text);
        Assert.Contains("token=[SECRETO]", text);
        Assert.Contains("[CLAVE]", text);
        Assert.Contains("[IP]", text);
        Assert.Contains("[MAC]", text);
        Assert.Contains("[REDACTADO]", text);
        Assert.DoesNotContain("maria", text);
        Assert.DoesNotContain("opaque42xyz", text);
        // Null input gives an empty string, not null.
        Assert.Equal("", PrivacyRedactor.Redact(null));
    }

    [Theory]
    [InlineData("10.2.0.15", "10.10.0.1", -1)]
    [InlineData("31.0.101", "31.0.101.0", 0)]
    [InlineData("2.0", "1.99.99.99", 1)]
    [InlineData("Según Windows Update", "1.0", null)]
    public void Driver_versions_compare_numerically(string a, string b, int? sign)
    {
        // b always parses here, so a null expectation can only come from a failed parse of a.
        Assert.True(DriverVersion.TryParse(b, out var vb));
        Assert.Equal(sign, DriverVersion.TryParse(a, out var va) ? Math.Sign(va.CompareTo(vb)) : null);
    }
}
