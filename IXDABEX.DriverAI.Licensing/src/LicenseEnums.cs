/*
 * Plan, feature and license-state values; Feature gives each member its own bit so several
 * features combine into one value.
 */
namespace IXDABEX.DriverAI.Licensing;

public enum PlanCode
{
    Free,
    Pro,
    Family,
    Technician,
}

[Flags]
public enum Feature
{
    /// <summary>
    /// Zero means an empty feature set.
    /// </summary>
    None = 0,
    BasicScan = 1 << 0,
    ManualUpdate = 1 << 1,
    EssentialBackup = 1 << 2,
    LimitedAi = 1 << 3,
    AdvancedDiagnostics = 1 << 4,
    MultiUpdate = 1 << 5,
    GamingAi = 1 << 6,
    SupervisedAutomation = 1 << 7,
    OfflinePackages = 1 << 8,
    Reports = 1 << 9,
    TechnicianTools = 1 << 10,
    MultiPc = 1 << 11,
    FullAi = 1 << 12,
}

public enum LicenseState
{
    Free,
    Active,
    Expired,
    OfflineGraceExceeded,
    InvalidSignature,
    WrongDevice,
}
