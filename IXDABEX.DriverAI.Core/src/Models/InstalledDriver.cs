/*
 * Immutable record of one installed driver's INF name, version, date, provider, signing and class
 * data.
 */
namespace IXDABEX.DriverAI.Core.Models;

/// <summary>Snapshot of a driver currently installed on a device.</summary>
public sealed record InstalledDriver
{
    public string InfName { get; init; }
    public string Version { get; init; }
    public DateTimeOffset? Date { get; init; }
    public string Provider { get; init; }
    /// <summary>
    /// Null means the signing state is unknown, apart from true and false.
    /// </summary>
    public bool? IsSigned { get; init; }
    public string? Signer { get; init; }
    public string? DriverClass { get; init; }
    public string? Architecture { get; init; }
}
