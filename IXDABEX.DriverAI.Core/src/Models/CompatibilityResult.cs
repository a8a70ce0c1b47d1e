/*
 * Immutable result of checking one driver candidate against one device, holding the classification
 * and the individual checks behind it.
 */
namespace IXDABEX.DriverAI.Core.Models;

using System.Collections.Generic;

public sealed record CompatibilityResult
{
    public required string CandidateId { get; init; }
    public required string DeviceInstanceId { get; init; }
    public CompatibilityClass Classification { get; init; }
    public IReadOnlyList<CompatibilityCheck> Checks { get; init; } = Array.Empty<CompatibilityCheck>();
    public bool IsNewerThanInstalled { get; init; }
    public bool ManualOnly { get; init; }

    /// <summary>
    /// Defaults to int.MaxValue, the largest int, when no rank is set.
    /// </summary>
    public int MatchRank { get; init; } = int.MaxValue;

    /// <summary>
    /// Only Blocked makes a result uninstallable; ManualOnly results still count as installable.
    /// </summary>
    public bool IsInstallable => Classification != CompatibilityClass.Blocked;
}
