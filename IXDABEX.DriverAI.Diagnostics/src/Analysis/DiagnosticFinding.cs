using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Diagnostics.Analysis;

/// <summary>Evento estructurado proveniente del coleccionador.</summary>
public sealed record SystemEvent(
    DateTimeOffset At,
    string Log,
    string Provider,
    int EventId,
    string Level,
    string Message);

/// <summary>Una pieza de evidencia con su origen.</summary>
public sealed record Evidence(string Source, string Description, DateTimeOffset? At = null);

/// <summary>
/// Hallazgo: evidencia, hipótesis, faltantes,
/// confianza, acciones sugeridas y riesgo de la acción recomendada.
/// </summary>
public sealed record DiagnosticFinding
{
    public required string Problem { get; init; }
    /// <summary>
    /// Kind, Confidence and Risk are not required, so an unset one holds its enum's zero value.
    /// </summary>
    public FindingKind Kind { get; init; }
    /// <summary>
    /// Lists default to empty rather than null, so any finding that leaves them unset can still be
    /// enumerated.
    /// </summary>
    public IReadOnlyList<Evidence> Evidence { get; init; } = [];
    public string? ProbableCause { get; init; }
    public IReadOnlyList<string> AlternativeHypotheses { get; init; } = [];
    public IReadOnlyList<string> MissingData { get; init; } = [];
    public ConfidenceLevel Confidence { get; init; }
    public string ConfidenceRationale { get; init; } = "";
    public IReadOnlyList<string> Recommendations { get; init; } = [];
    /// <summary>
    /// Risk rates the recommended action, not the problem itself.
    /// </summary>
    public RiskLevel Risk { get; init; }
    public IReadOnlyList<string> SuggestedRepairIds { get; init; } = [];
    public string? PostCheck { get; init; }
}

/// <summary>Informe de un diagnóstico completo (p. ej. <see cref="DiagnosticTopic.Audio"/>).</summary>
public sealed record DiagnosticReport(
    DiagnosticTopic Topic,
    DateTimeOffset CreatedAt,
    IReadOnlyList<DiagnosticFinding> Findings,
    IReadOnlyList<string> Limitations);
