using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Core.Abstractions;

/// <summary>Dispositivo de hardware tipado por la capa de dominio (sin depender de WMI).</summary>
public sealed record HardwareComponent
{
    public required DeviceCategory Category { get; init; }
    public required string Name { get; init; }
    public string Manufacturer { get; init; } = "";
    public IReadOnlyDictionary<string, string> Specs { get; init; } = new Dictionary<string, string>();
    public string DriverVersion { get; init; } = "";
    /// <summary>
    /// Defaults to "OK", so a component built without a status reads as healthy.
    /// </summary>
    public string Status { get; init; } = "OK";
    /// <summary>
    /// Null means no temperature was reported; zero is a real reading.
    /// </summary>
    public double? TemperatureC { get; init; }

    /// <summary>Instance/bus path of the device
    /// (e.g. PCI\VEN_10DE&amp;DEV_2684 for a GPU).</summary>
    public string? InstanceId { get; init; }
}
