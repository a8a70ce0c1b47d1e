namespace IXDABEX.DriverAI.Core.Abstractions;

/// <summary>Reloj del sistema. Se inyecta para que las pruebas
/// sean deterministas.</summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }
}

public sealed class SystemClock : IClock
{
    /// <summary>
    /// The offset is always zero, so timestamps compare without local-time shifts.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
