namespace IXDABEX.DriverAI.WindowsService;

/// <summary>Operación registrada en la cola serial del servicio.</summary>
public sealed record QueuedOperation(Guid Id, string Kind, string Actor,
    Func<CancellationToken, Task<string>> Work)
{
    public string State { get; set; } = "Queued";
    public string? Result { get; set; }
    public DateTimeOffset QueuedAt { get; } = DateTimeOffset.UtcNow;
}
