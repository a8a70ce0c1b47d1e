using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Core.Abstractions;

/// <summary>Catálogo de drivers.</summary>
public interface IDriverCatalog
{
    /// <summary>Human-readable status line of the catalog.</summary>
    string Status { get; }

    /// <summary>True when a catalog is configured.</summary>
    bool IsConfigured { get; }

    /// <summary>Resuelve candidatos de driver por hardware ID. Puede devolver
    /// varios candidatos por dispositivo.</summary>
    Task<IReadOnlyList<DriverCandidate>> ResolveAsync(
        IReadOnlyCollection<string> hardwareIds,
        SystemProfile system,
        CancellationToken ct = default);

    /// <summary>Resuelve candidatos para una lista de dispositivos. Por defecto
    /// reúne sus hardware IDs y compatible IDs sin duplicados y delega en
    /// <see cref="ResolveAsync"/>.</summary>
    Task<IReadOnlyList<DriverCandidate>> ResolveForDevicesAsync(
        IReadOnlyList<DeviceInfo> devices,
        SystemProfile system,
        CancellationToken ct)
        => ResolveAsync(
            devices.SelectMany(d => d.HardwareIds.Concat(d.CompatibleIds))
                   .Distinct(StringComparer.OrdinalIgnoreCase)
                   .ToList(),
            system,
            ct);
}
