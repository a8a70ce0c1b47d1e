/*
 * Immutable record of the host's OS, build, architecture, maker and model, and whether it runs as
 * a virtual machine.
 */
namespace IXDABEX.DriverAI.Core.Models;

/// <summary>Snapshot of the running host.</summary>
public sealed record SystemProfile
{
    public string OsCaption { get; init; } = "";
    public int OsBuild { get; init; }
    /// <summary>
    /// Defaults to "x64" when not set.
    /// </summary>
    public string Architecture { get; init; } = "x64";
    public string SystemManufacturer { get; init; } = "";
    public string SystemModel { get; init; } = "";
    public bool IsVirtualMachine { get; init; }
}
