namespace IXDABEX.DriverAI.Diagnostics.Repair;

/// <summary>
/// Una operación concreta de un procedimiento. El catálogo solo emplea estas;
/// no existe operación «ejecutar comando libre».
/// </summary>
public sealed record RepairOperation(RepairOpKind Kind, string? Argument = null)
{
    /// <summary>
    /// Si la operación exige el escritorio del usuario (abrir una página). Se ejecuta
    /// en el proceso de UI, no en el servicio con SYSTEM, para que la página se abra
    /// en la sesión visible.
    /// </summary>
    public bool RunsInUserContext => Kind is RepairOpKind.OpenSettings or RepairOpKind.GuidanceOnly;
}
