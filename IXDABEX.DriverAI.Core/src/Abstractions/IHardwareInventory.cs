using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Core.Abstractions;

/// <summary>
/// Inventario de hardware del equipo.
/// </summary>
public interface IHardwareInventory
{
    bool IsSupported { get; }
    Task<SystemProfile> GetSystemProfileAsync(CancellationToken ct = default);
    /// <summary>
    /// Raw devices carry the hardware and compatible IDs that IDriverCatalog.ResolveForDevicesAsync
    /// gathers.
    /// </summary>
    Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken ct = default);

    /// <summary>Lectura de componentes de alto nivel.</summary>
    Task<IReadOnlyList<HardwareComponent>> GetComponentsAsync(CancellationToken ct = default);
}
