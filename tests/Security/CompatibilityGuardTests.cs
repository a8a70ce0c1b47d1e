using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Tests.Security;

public sealed class CompatibilityGuardTests
{
    private static readonly DeviceInfo Device = new()
    {
        InstanceId = @"PCI\VEN_8086&DEV_2725&SUBSYS_00248086\3&11583659&0&A3",
        Name = "Intel Wi-Fi 6E AX210",
        ClassName = "Net",
        HardwareIds = [@"PCI\VEN_8086&DEV_2725&SUBSYS_00248086", @"PCI\VEN_8086&DEV_2725"],
        CompatibleIds = [@"PCI\CC_028000"],
        Driver = new InstalledDriver { InfName = "oem12.inf", Version = "22.200.0.6", Provider = "Intel" },
    };

    private static readonly SystemProfile System = new() { OsBuild = 22631, Architecture = "x64", SystemManufacturer = "Contoso" };

    private static readonly DriverCandidate Good = new()
    {
        Id = "cloud-ax210-23",
        HardwareIds = [@"PCI\VEN_8086&DEV_2725"],
        DriverClass = "Net",
        Version = "23.60.0.10",
        Architectures = ["x64"],
        Signer = CompatibilityGuard.WhqlSigner,
        WhqlSigned = true,
        Validation = ValidationStatus.Validated,
        Source = "IXDABEX Driver Cloud",
        Sha256 = new string('a', 64),
        DownloadUrl = "https://cdn.ixdabex.example/drivers/ax210-23.zip",
    };

    private static CompatibilityResult Evaluate(DriverCandidate c, bool backup = true)
        => new CompatibilityGuard(TrustedSourceRegistry.Default()).Evaluate(Device, c, System, backup);

    [Fact]
    public void Good_candidate_is_compatible_and_wrong_architecture_is_blocked()
    {
        var good = Evaluate(Good);
        Assert.Equal(CompatibilityClass.Recommended, good.Classification);
        Assert.True(good.IsNewerThanInstalled);
        Assert.Equal(1, good.MatchRank);

        var blocked = Evaluate(Good with { Architectures = ["arm64"] });
        Assert.Equal(CompatibilityClass.Blocked, blocked.Classification);
        Assert.Contains(blocked.Checks, k => k.Name == "Arquitectura" && k.Outcome == CompatibilityClass.Blocked);
    }

    [Fact]
    public void Windows_update_candidate_validated_remotely_is_compatible_without_url_hash_or_backup()
    {
        var wu = Good with
        {
            Id = "wu:1", Source = "Windows Update", DownloadUrl = null, Sha256 = null,
            Validation = ValidationStatus.Validated,
        };
        var r = Evaluate(wu, backup: false);
        Assert.Equal(CompatibilityClass.Recommended, r.Classification);
        Assert.Contains(r.Checks, k => k.Name == "Validación" && k.Outcome == CompatibilityClass.Recommended);
    }

    [Theory]
    [InlineData("compatible-id-only", CompatibilityClass.Caution)]
    [InlineData("no-hash", CompatibilityClass.Unverified)]
    [InlineData("http-url", CompatibilityClass.Blocked)]
    [InlineData("unknown-source", CompatibilityClass.Blocked)]
    [InlineData("unsigned", CompatibilityClass.Blocked)]
    [InlineData("other-signer", CompatibilityClass.Caution)]
    [InlineData("not-newer", CompatibilityClass.Optional)]
    [InlineData("build-window", CompatibilityClass.Blocked)]
    [InlineData("other-class", CompatibilityClass.Blocked)]
    [InlineData("oem-only-other", CompatibilityClass.Blocked)]
    [InlineData("manual-only", CompatibilityClass.Caution)]
    [InlineData("confirmed-high-issue", CompatibilityClass.Blocked)]
    [InlineData("unconfirmed-high-issue", CompatibilityClass.Caution)]
    [InlineData("low-issue", CompatibilityClass.Optional)]
    [InlineData("issue-other-hardware", CompatibilityClass.Recommended)]
    [InlineData("pending", CompatibilityClass.Unverified)]
    [InlineData("rejected", CompatibilityClass.Blocked)]
    [InlineData("optional-classification", CompatibilityClass.Optional)]
    [InlineData("no-backup", CompatibilityClass.Caution)]
    public void Each_rule_sets_the_verdict(string rule, CompatibilityClass expected)
    {
        KnownIssue Issue(ProblemSeverity s, bool confirmed, params string[] hw) => new("K1", "Pantalla azul", s, confirmed, hw);
        var c = rule switch
        {
            "compatible-id-only" => Good with { HardwareIds = [@"PCI\CC_028000"] },
            "no-hash" => Good with { Sha256 = "abc" },
            "http-url" => Good with { DownloadUrl = "http://cdn.ixdabex.example/drivers/ax210-23.zip" },
            "unknown-source" => Good with { Source = "Foro de drivers" },
            "unsigned" => Good with { Signer = null, WhqlSigned = false },
            "other-signer" => Good with { Signer = "Intel Corporation", WhqlSigned = false },
            "not-newer" => Good with { Version = "22.200.0.6" },
            "build-window" => Good with { MinOsBuild = 26100 },
            "other-class" => Good with { DriverClass = "Display" },
            "oem-only-other" => Good with { Restrictions = ["OemOnly:Dell"] },
            "manual-only" => Good with { Restrictions = ["ManualOnly"] },
            "confirmed-high-issue" => Good with { KnownIssues = [Issue(ProblemSeverity.High, true)] },
            "unconfirmed-high-issue" => Good with { KnownIssues = [Issue(ProblemSeverity.High, false)] },
            "low-issue" => Good with { KnownIssues = [Issue(ProblemSeverity.Low, true)] },
            "issue-other-hardware" => Good with { KnownIssues = [Issue(ProblemSeverity.Critical, true, @"PCI\VEN_10DE&DEV_2684")] },
            "pending" => Good with { Validation = ValidationStatus.Pending },
            "rejected" => Good with { Validation = ValidationStatus.Rejected },
            "optional-classification" => Good with { WindowsClassification = "Optional" },
            _ => Good,
        };
        var r = Evaluate(c, backup: rule != "no-backup");
        Assert.Equal(expected, r.Classification);
        Assert.Equal(rule == "manual-only", r.ManualOnly);
    }

    [Theory]
    [InlineData(CompatibilityClass.Recommended, CompatibilityClass.Blocked, CompatibilityClass.Blocked)]
    [InlineData(CompatibilityClass.Caution, CompatibilityClass.Recommended, CompatibilityClass.Caution)]
    public void Ai_advice_only_restricts(CompatibilityClass deterministic, CompatibilityClass ai, CompatibilityClass expected)
    {
        var baseResult = Evaluate(Good) with { Classification = deterministic };
        var merged = CompatibilityGuard.ApplyAiAdvice(baseResult, ai, "Informes de fallos con este modelo.");
        Assert.Equal(expected, merged.Classification);
        Assert.Equal(ai > deterministic ? baseResult.Checks.Count + 1 : baseResult.Checks.Count, merged.Checks.Count);
    }

    [Theory]
    [InlineData("IXDABEX Driver Cloud", "https://cdn.ixdabex.example/a.zip", true)]
    [InlineData("IXDABEX Driver Cloud", "http://cdn.ixdabex.example/a.zip", false)]
    [InlineData("IXDABEX Driver Cloud", "https://user:secret@cdn.ixdabex.example/a.zip", false)]
    [InlineData("IXDABEX Driver Cloud", null, false)]
    [InlineData("IXDABEX Driver Cloud", "not a url", false)]
    [InlineData("Windows Update", null, true)]
    [InlineData("Microsoft Update Catalog", "https://catalog.s.download.windowsupdate.com/d/msdownload/a.cab", true)]
    [InlineData("Microsoft Update Catalog", "https://evilwindowsupdate.com/a.cab", false)]
    [InlineData("Foro de drivers", "https://cdn.ixdabex.example/a.zip", false)]
    public void Trusted_sources_require_a_listed_source_and_an_https_url_on_its_domains(string source, string? url, bool trusted)
        => Assert.Equal(trusted, TrustedSourceRegistry.Default().IsTrusted(source, url));
}
