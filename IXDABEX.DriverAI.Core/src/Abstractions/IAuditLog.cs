namespace IXDABEX.DriverAI.Core.Abstractions;

public sealed record AuditEntry(
    long Id,
    DateTimeOffset At,
    string Actor,
    string Action,
    string Target,
    string Result,
    string? Detail);

/// <summary>Visor de eventos / historial. Cada acción importante queda registrada
/// con fecha, actor, objetivo y resultado.
/// </summary>
public interface IAuditLog
{
    /// <summary>
    /// Takes no time or id, so the log itself assigns At and Id.
    /// </summary>
    Task WriteAsync(string actor, string action, string target, string result,
        string? detail = null, CancellationToken ct = default);
    /// <summary>
    /// Returns at most max entries.
    /// </summary>
    Task<IReadOnlyList<AuditEntry>> ReadRecentAsync(int max, CancellationToken ct = default);
}
