using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>Sondeo local del dispositivo (PnP) para verificar el resultado de una instalación.</summary>
public interface IInstalledDriverProbe
{
    /// <summary>
    /// Callers must handle a null result for the instance ID.
    /// </summary>
    Task<DeviceInfo?> GetDeviceAsync(string instanceId, CancellationToken ct);
}
