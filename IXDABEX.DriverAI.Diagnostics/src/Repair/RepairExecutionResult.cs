namespace IXDABEX.DriverAI.Diagnostics.Repair;

using System.Collections.Generic;

/// <summary>
/// Resultado de aplicar un <see cref="RepairProcedure"/>.
///
/// <para>
/// "Verificar post-reparación y vincular la reparación aplicada con el caso y la
/// evidencia." — <see cref="Verified"/> es null cuando la comprobación posterior no se hizo.
/// </para>
/// </summary>
public sealed record RepairExecutionResult(
    string ProcedureId,
    bool Success,
    bool? Verified,
    IReadOnlyList<string> Log,
    bool RestartRequired);
