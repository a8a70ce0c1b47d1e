using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Offline;

/// <summary>Entry in an offline bundle manifest.</summary>
public sealed record BundleEntry(string Path, string Sha256, long Size, string CandidateId);

/// <summary>Bundle manifest: every file has SHA-256, size and driver candidate.</summary>
public sealed record OfflineBundleManifest
{
    /// <summary>
    /// Defaults to 1 when absent from JSON, matching the only inventory schema version ImportAsync
    /// accepts.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public required string BundleId { get; init; }
    public required string ForInventoryId { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public IReadOnlyList<DriverCandidate> Candidates { get; init; } = [];
    public IReadOnlyList<BundleEntry> Files { get; init; } = [];

    public const string FileName = "ixdabex-offline-manifest.json";
}
