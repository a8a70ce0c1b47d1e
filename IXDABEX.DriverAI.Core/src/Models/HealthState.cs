namespace IXDABEX.DriverAI.Core.Models;

/// <summary>Salud general de la PC. El estado por defecto es
/// <see cref="NotAnalyzed"/>.</summary>
public enum HealthState
{
    NotAnalyzed,
    /// <summary>
    /// From here on, members run from best to worst health.
    /// </summary>
    Excellent,
    Good,
    NeedsAttention,
    HighRisk,
}
