using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Core.Abstractions;

/// <summary>Solicitud de aprobación para una operación sensible.
/// Permisos por riesgo, no un "ejecutar todo".
/// </summary>
public sealed record ApprovalRequest(
    string Title,
    string Description,
    RiskLevel Risk,
    IReadOnlyList<string> Effects,
    bool RequiresAdmin = false);

public interface IUserApprovalGate
{
    /// <summary>
    /// Returns false when the user declines; each request carries one risk level, not a blanket
    /// grant.
    /// </summary>
    Task<bool> RequestApprovalAsync(ApprovalRequest request, CancellationToken ct);
}
