namespace IXDABEX.DriverAI.Diagnostics.Repair;

using System;
using System.Collections.Generic;
using System.Linq;
using IXDABEX.DriverAI.Core.Models;

/// <summary>
/// Una reparación concreta y auditada del catálogo blindado.
///
/// <para>
/// DISEÑO DE SEGURIDAD (el corazón de la decisión de producto):
/// </para>
/// <list type="bullet">
///   <item><description><b>Las operaciones son datos, no código libre.</b> Para reparar una luz
///   amarilla, la app recibe una lista de <see cref="RepairOperation"/> tipadas — p. ej.
///   <c>InstallDriverFromOems(loggi*.inf)</c>, <c>AddPdbeProperty(0x303,1)</c>, <c>ReactivateService
///   (TpkService)</c>. Nunca recibe una cadena que después ejecutar como script. La capa de
///   <see cref="RepairExecutor"/> sabe ejecutar cada tipo conocido y rechaza (fallo cerrado) las
///   variantes aún no verificadas. Ese es el blindaje: el catálogo no puede ampliarse por la
///   puerta de atrás.</description></item>
///   <item><description><b>PDBE por firma del fabricante.</b> Cada procedimiento declara (y valida)
///   el sustrato PDBE al que aplica. El motor aplica el procedimiento que casa con la variante
///   <i>medida</i>, no asume una universal.</description></item>
///   <item><description><b>Reversible y verificable.</b> Cada procedimiento lleva la operación
///   inversa (cuando existe) y la comprobación posterior.</description></item>
///   <item><description><b>Los defectos del instalador quedan FUERA.</b> Su "reparación" es el
///   procedimiento EMPAQUETADO de este mismo catálogo, no un registro en tiempo de ejecución. Eso
///   queda como <see cref="RepairCategory.Update"/>.</description></item>
/// </list>
/// </summary>
public sealed record RepairProcedure
{
    /// <summary>Identificador estable (p. ej. "audio-restart-services").</summary>
    public required string Id { get; init; }

    /// <summary>Categoría (catálogo cerrado).</summary>
    public required RepairCategory Category { get; init; }

    /// <summary>Título para el operador.</summary>
    public required string Title { get; init; }

    /// <summary>Descripción: qué hace y por qué.</summary>
    public required string Description { get; init; }

    /// <summary>
    /// Precondiciones para que el procedimiento sea <i>candidato</i> a aplicar — por ejemplo,
    /// "PDBE 0x303 = 3 en runtime", "el driver overlay ya está cargado".
    /// </summary>
    public IReadOnlyList<string> Preconditions { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Evidencia declarada que debe existir para que el procedimiento pueda marcarse
    /// <see cref="VerifiedInLab"/>. Los procedimientos no verificados solo "sugieren".
    /// </summary>
    public IReadOnlyList<string> RequiredEvidence { get; init; } = Array.Empty<string>();

    /// <summary>¿Necesita privilegios de administrador?</summary>
    public bool RequiresAdmin { get; init; }

    /// <summary>
    /// Parámetro que puede exigir el operador/service antes de ejecutar. No lleva rutas, firmas,
    /// comandos ni credenciales por defecto; el executor tipado lo valida o falla cerrado.
    /// </summary>
    public string? RequiredParameter { get; init; }

    /// <summary>Operaciones tipadas del procedimiento (ver <see cref="RepairOperation"/>).</summary>
    public IReadOnlyList<RepairOperation> Operations { get; init; } = Array.Empty<RepairOperation>();

    /// <summary>Riesgo global (el peor de las operaciones).</summary>
    public RiskLevel Risk { get; init; } = RiskLevel.Low;

    /// <summary>
    /// Riesgos declarados explícitamente para esta variante concreta (requisitos de firmado,
    /// pérdida funcional, etc.).
    /// </summary>
    public IReadOnlyList<string> Risks { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Forma exacta de confirmación que una interfaz debe presentar al aplicar.
    /// </summary>
    public string Confirmation { get; init; } = string.Empty;

    /// <summary>
    /// Comprobación posterior (clave paramétrica del verificador).
    /// </summary>
    public required string Verification { get; init; }

    /// <summary>Operación(es) inversa(s). Vacío ⇒ sin reversión declarada.</summary>
    public IReadOnlyList<RepairOperation> Reversal { get; init; } = Array.Empty<RepairOperation>();

    /// <summary>¿Requiere reiniciar el sistema tras aplicar?</summary>
    public bool RequiresRestart { get; init; }

    /// <summary>
    /// ¿Está verificado en laboratorio? <c>true</c> ⇒ aplicable; <c>false</c> ⇒ solo se sugiere el
    /// procedimiento, <b>nunca</b> "pulsad para reparar".
    /// </summary>
    public bool VerifiedInLab { get; init; }

    /// <summary>¿Es reversible? Hay reversión declarada o todas sus operaciones se ejecutan en contexto de usuario.</summary>
    public bool IsReversible => Reversal.Count > 0 || Operations.All(static o => o.RunsInUserContext);
}
