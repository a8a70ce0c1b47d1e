namespace IXDABEX.DriverAI.Core.Health;

/// <summary>
/// Entradas para calcular la salud del sistema. Se construye con los datos
/// disponibles; los ausentes quedan en null.
/// </summary>
public sealed record HealthInputs
{
    // ---- Dispositivos (del análisis) ----
    public bool Analyzed { get; init; }
    /// <summary>
    /// Null means the value was not collected, which is different from a measured zero.
    /// </summary>
    public int? TotalDevices { get; init; }
    public int? DevicesWithIssues { get; init; }
    public int? MissingDrivers { get; init; }
    public int? DevicesWithErrors { get; init; }

    // ---- Conflictos e inventario ----
    public int? Conflicts { get; init; }
    public int? UnsignedDrivers { get; init; }

    /// <summary>Dispositivos con actualización recomendada (no crítica).</summary>
    public int? OutdatedRecommended { get; init; }
    public int? StableDrivers { get; init; }

    // ---- Recuperación y eventos ----
    public DateTimeOffset? LastDriverBackup { get; init; }
    public bool BackupStatusKnown { get; init; }
    public int? CriticalDriverEvents7d { get; init; }
}
