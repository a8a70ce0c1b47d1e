/*
 * Immutable snapshot of one device: its identity, hardware and compatible ids, status, category
 * and installed driver. Two derived flags are computed from the problem code and the driver.
 */
namespace IXDABEX.DriverAI.Core.Models;

using System.Collections.Generic;

/// <summary>Live PnP device.</summary>
public sealed record DeviceInfo
{
    public required string InstanceId { get; init; }
    public required string Name { get; init; }
    public string ClassName { get; init; } = "";
    public string? ClassGuid { get; init; }
    public string Manufacturer { get; init; } = "";
    public string Model { get; init; } = "";
    public IReadOnlyList<string> HardwareIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CompatibleIds { get; init; } = Array.Empty<string>();
    public string Status { get; init; } = "";
    public int ProblemCode { get; init; }
    public bool Present { get; init; } = true;
    public DeviceCategory Category { get; init; } = DeviceCategory.Unknown;
    public string? Service { get; init; }
    /// <summary>
    /// Null when no driver snapshot is attached; IsMissingDriver reads this.
    /// </summary>
    public InstalledDriver? Driver { get; init; }

    public bool HasProblem => ProblemCode != 0;
    /// <summary>
    /// True for code 28 even with a driver, or for any nonzero code without one; e.g. code 10 with
    /// Driver null is missing, code 10 with a driver is not.
    /// </summary>
    public bool IsMissingDriver =>
        ProblemCode == 28 || (Driver is null && ProblemCode != 0);
}
