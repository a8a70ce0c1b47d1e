/*
 * Defines the fixed catalog of plans and the feature flags each grants. Defaults lists Free, Pro,
 * Family and Technician with price, device limit, flag set and AI quota. Get and CheapestWith look
 * plans up in that list, and Comparable and DisplayName supply the pricing table's rows and
 * labels.
 */
namespace IXDABEX.DriverAI.Licensing;

/// <summary>
/// Plans are a code constant (no table). AiMessagesPerMonth is the plan's own default quota.
/// </summary>
public sealed record PlanDefinition(
    PlanCode Code,
    string Name,
    decimal PriceUsdPerYear,
    int MaxDevices,
    Feature Features,
    int AiMessagesPerMonth);

public static class Plans
{
    /// <summary>
    /// Same flag set as the Free plan in Defaults, which spells the flags out separately.
    /// </summary>
    public const Feature AlwaysAvailable = Feature.BasicScan | Feature.ManualUpdate
        | Feature.EssentialBackup | Feature.LimitedAi;

    /// <summary>
    /// Contains every AlwaysAvailable flag, so each paid plan is a superset of Free; Family and
    /// Technician add MultiPc, and Technician also adds TechnicianTools.
    /// </summary>
    public const Feature ProFeatures = Feature.BasicScan | Feature.ManualUpdate
        | Feature.EssentialBackup | Feature.LimitedAi | Feature.AdvancedDiagnostics
        | Feature.MultiUpdate | Feature.GamingAi | Feature.SupervisedAutomation
        | Feature.OfflinePackages | Feature.Reports | Feature.FullAi;

    /// <summary>
    /// CheapestWith keeps plans holding all requested bits and sorts them by price. MultiPc yields
    /// Family (24.99) over Technician (99.99), and LimitedAi yields Free. A flag that no plan holds
    /// makes First throw.
    /// </summary>
    public static readonly IReadOnlyList<PlanDefinition> Defaults =
    [
        new(PlanCode.Free, "IXDABEX DRIVER FREE", 0m, 1,
            Feature.BasicScan | Feature.ManualUpdate | Feature.EssentialBackup | Feature.LimitedAi, 20),
        new(PlanCode.Pro, "IXDABEX DRIVER PRO", 14.99m, 1, ProFeatures, 500),
        new(PlanCode.Family, "IXDABEX DRIVER FAMILY", 24.99m, 5,
            ProFeatures | Feature.MultiPc, 1500),
        new(PlanCode.Technician, "IXDABEX DRIVER TECHNICIAN", 99.99m, 25,
            ProFeatures | Feature.TechnicianTools | Feature.MultiPc, 5000)
    ];

    /// <summary>
    /// Throws InvalidOperationException through First if the code has no entry in Defaults.
    /// </summary>
    public static PlanDefinition Get(PlanCode c) => Defaults.First(p => p.Code == c);

    /// <summary>Cheapest plan that includes <paramref name="f"/>.</summary>
    public static PlanDefinition CheapestWith(Feature f) =>
        Defaults.Where(p => (p.Features & f) == f).OrderBy(p => p.PriceUsdPerYear).First();

    /// <summary>Features shown as rows in the pricing table.</summary>
    public static IReadOnlyList<Feature> Comparable { get; } =
    [
        Feature.BasicScan, Feature.ManualUpdate, Feature.EssentialBackup, Feature.LimitedAi,
        Feature.MultiUpdate, Feature.SupervisedAutomation, Feature.AdvancedDiagnostics,
        Feature.FullAi, Feature.GamingAi, Feature.OfflinePackages, Feature.Reports,
        Feature.MultiPc, Feature.TechnicianTools
    ];

    /// <summary>
    /// Any unmatched value, including a combination of flags, falls back to the enum's own name.
    /// </summary>
    public static string DisplayName(Feature f) => f switch
    {
        Feature.BasicScan => "Análisis de drivers con IA",
        Feature.ManualUpdate => "Instalar drivers uno a uno (FREE: 3 al día)",
        Feature.EssentialBackup => "Copia y restauración esencial",
        Feature.LimitedAi => "Asistente IA básico",
        Feature.AdvancedDiagnostics => "Diagnóstico, reparación, mapa y firmas de drivers",
        Feature.MultiUpdate => "Instalaciones sin límite y todas con un clic",
        Feature.GamingAi => "Drivers para juegos y Modo Gaming",
        Feature.SupervisedAutomation => "Actualización inteligente con IA y Autopilot",
        Feature.OfflinePackages => "Drivers sin conexión y descargas de drivers",
        Feature.Reports => "Informes exportables",
        Feature.TechnicianTools => "Modo técnico",
        Feature.MultiPc => "Gestión de varios equipos",
        Feature.FullAi => "IA predictiva y asistente completo",
        _ => f.ToString()
    };
}
