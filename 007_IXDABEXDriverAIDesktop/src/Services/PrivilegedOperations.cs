using System.Text.Json.Nodes;
using IXDABEX.DriverAI.Core.Ipc;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>
/// Cliente del backend privilegiado: refleja su disponibilidad en el AppState y notifica
/// el resultado de cada operación.
/// </summary>
public sealed class PrivilegedOperations
{
    private readonly IxdabexServiceClient _client;
    private readonly AppState _state;

    public PrivilegedOperations(IxdabexServiceClient client, AppState state)
    {
        _client = client;
        _state = state;
    }

    /// <summary>Comprueba si el servicio responde y actualiza el AppState.</summary>
    public async Task<bool> RefreshAvailabilityAsync()
    {
        var available = await _client.IsAvailableAsync();
        _state.ServiceAvailable = available;
        return available;
    }

    public async Task<PipeResponse> SendAsync(string command, JsonObject? parameters = null, CancellationToken ct = default)
    {
        var response = await _client.SendAsync(command, parameters, ct);
        // Only this code marks the service down. It is marked available again only by
        // RefreshAvailabilityAsync.
        if (response.Code == "service_unavailable") _state.ServiceAvailable = false;
        // Sondeos periódicos de estado: no se notifican.
        if (command is not ("ping" or "status"))
            _state.Notifications.Post(
                response.Success ? NotificationSeverity.Success : NotificationSeverity.Warning,
                Title(command),
                response.Message,
                null);
        return response;
    }

    /// <summary>
    /// Commands not listed get the generic service title.
    /// </summary>
    private static string Title(string c) => c switch
    {
        "restore-point.create" => "Punto de restauración",
        "backup.all" => "Respaldo de controladores",
        "backup.restore" => "Restauración de controladores",
        "driver.install" => "Instalación de controlador",
        "repair.run" => "Reparación",
        "device.restart" => "Reinicio de dispositivo",
        _ => "Servicio IXDABEX",
    };
}
