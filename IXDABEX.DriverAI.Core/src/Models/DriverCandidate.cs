namespace IXDABEX.DriverAI.Core.Models;

/// <summary>Driver package offered by a catalog for one or more hardware IDs.</summary>
public sealed record DriverCandidate
{
    public required string Id { get; init; }
    public IReadOnlyList<string> HardwareIds { get; init; } = [];
    public IReadOnlyList<string> CompatibleIds { get; init; } = [];
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public string? DriverClass { get; init; }
    public required string Version { get; init; }
    public DateTimeOffset? Date { get; init; }
    public IReadOnlyList<string> Architectures { get; init; } = [];
    public long? SizeBytes { get; init; }
    public string? Signer { get; init; }
    public bool WhqlSigned { get; init; }
    public bool RebootRequired { get; init; }
    public ValidationStatus Validation { get; init; }
    public string Source { get; init; } = "";
    public string? WindowsClassification { get; init; }
    public string? ExpectedBenefit { get; init; }
    public string? Sha256 { get; init; }
    public string? DownloadUrl { get; init; }
    public int? MinOsBuild { get; init; }
    public int? MaxOsBuild { get; init; }
    public bool RedistributionAllowed { get; init; }
    public IReadOnlyList<string> Restrictions { get; init; } = [];
    public IReadOnlyList<string> Dependencies { get; init; } = [];
    public IReadOnlyList<KnownIssue> KnownIssues { get; init; } = [];
}

/// <summary>Known problem of a driver package, from the catalog.</summary>
public sealed record KnownIssue(string Id, string Title, ProblemSeverity Severity, bool Confirmed,
                                IReadOnlyList<string> AffectedHardwareIds);

/// <summary>Ordered from least to most severe.</summary>
public enum ProblemSeverity
{
    Low,
    Medium,
    High,
    Critical,
}

/// <summary>One rule evaluated by the compatibility guard.</summary>
public sealed record CompatibilityCheck(string Name, CompatibilityClass Outcome, string Detail);
