using System.ServiceProcess;
using IXDABEX.DriverAI.Diagnostics.Repair;

namespace IXDABEX.DriverAI.Diagnostics;

/// <summary>Estado de los servicios que el catálogo de reparación puede reiniciar, para <see cref="Analysis.DiagnosticContext.Services"/>.</summary>
public static class ServiceStateReader
{
    /// <summary>
    /// Nombre de servicio → estado ("Running", "Stopped"...). Un servicio que no existe o no se
    /// puede consultar no aparece. Fuera de Windows el mapa está vacío, como los eventos de
    /// EventLogCollector.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Read()
    {
        var states = new Dictionary<string, string>();
        if (!OperatingSystem.IsWindows()) return states;
        foreach (var name in RepairCatalog.AllowedServices)
        {
            try
            {
                using var svc = new ServiceController(name);
                states[name] = svc.Status.ToString();
            }
            catch (InvalidOperationException) { }
        }
        return states;
    }
}
