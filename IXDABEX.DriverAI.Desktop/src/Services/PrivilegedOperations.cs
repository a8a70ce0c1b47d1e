using System.Text.Json;
using System.Text.Json.Nodes;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Install;
using IXDABEX.DriverAI.Core.Ipc;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Diagnostics.Repair;
using IXDABEX.DriverAI.DriverEngine;

namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>
/// Cliente del backend privilegiado: refleja su disponibilidad en el AppState y notifica
/// el resultado de cada operación.
/// </summary>
public sealed class PrivilegedOperations
{
    private readonly IxdabexServiceClient _client;
    private readonly AppState _state;
    private readonly InstallJobRepository _jobs;

    public PrivilegedOperations(IxdabexServiceClient client, AppState state, InstallJobRepository jobs)
    {
        _client = client;
        _state = state;
        _jobs = jobs;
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

        // A queued operation answers with its id (driver.install: operationId and jobId); its
        // result arrives later through status.
        var data = response.Data;
        if (response.Success && (data is JsonObject o ? o["operationId"] : data) is JsonValue v
            && v.TryGetValue<string>(out var op) && Guid.TryParse(op, out var opId))
        {
            Guid? jobId = null;
            if (command == "driver.install" && Guid.TryParse(data!["jobId"]?.GetValue<string>(), out var j))
            {
                jobId = j;
                _jobs.Upsert(j, parameters!["candidate"]?["id"]?.GetValue<string>(), parameters["instanceId"]!.GetValue<string>(), nameof(InstallState.Pending), null, null);
            }
            _ = FollowAsync(command, opId, jobId, parameters?["instanceId"]?.GetValue<string>() ?? "");
        }
        return response;
    }

    /// <summary>
    /// Asks for status every few seconds until the operation ends, then notifies its result and,
    /// for an install, records the job's final state. It stops when the service no longer answers
    /// or no longer knows the operation.
    /// </summary>
    private async Task FollowAsync(string command, Guid opId, Guid? jobId, string device)
    {
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            var status = await _client.SendAsync("status", null, default);
            var entry = status.Data?["operations"]?.AsArray().FirstOrDefault(e => e?["id"]?.GetValue<string>() == opId.ToString());
            if (!status.Success || entry is null) return;
            var state = entry["state"]?.GetValue<string>();
            if (state is "Queued" or "Running") continue;

            var result = entry["result"]?.GetValue<string>();
            // A finished install's result is its InstallReport and a repair's its RepairExecutionResult;
            // each succeeded only if that says so. A download that failed leaves a plain message.
            var json = state == "Succeeded" && result?.StartsWith('{') == true;
            var report = json && jobId is not null ? JsonSerializer.Deserialize<InstallReport>(result!, Json.Options) : null;
            var repair = json && command == "repair.run" ? JsonSerializer.Deserialize<RepairExecutionResult>(result!, Json.Options) : null;
            var ok = state == "Succeeded" && (jobId is null || report?.Success == true) && (command != "repair.run" || repair?.Success == true);
            var message = report?.Message ?? (repair is null ? null : string.Join('\n', repair.Log)) ?? result ?? state ?? "";
            _state.Notifications.Post(ok ? NotificationSeverity.Success : NotificationSeverity.Warning, Title(command), message, null);
            if (jobId is { } id)
                _jobs.Upsert(id, null, device, (report?.State ?? InstallState.Failed).ToString(), report?.BackupId, ok ? null : message);
            return;
        }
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
