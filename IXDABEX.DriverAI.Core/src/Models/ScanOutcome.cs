namespace IXDABEX.DriverAI.Core.Models;

/// <summary>Resultado final del último escaneo.</summary>
public enum ScanOutcome
{
    NotRun,
    Running,
    CompletedClean,
    CompletedWithWarnings,
    CompletedWithRisks,
    Failed,
    Cancelled,
}

/// <summary>Fases del escaneo, en orden. <see cref="WaitingForAnalysis"/> es el
/// estado inicial.</summary>
public enum ScanStage
{
    /// <summary>
    /// Starts at 1, so default(ScanStage) is 0 and matches no stage.
    /// </summary>
    WaitingForAnalysis = 1,
    PreparingEngine = 2,
    DetectingHardware = 3,
    AnalyzingDrivers = 4,
    QueryingCatalog = 5,
    VerifyingCompatibility = 6,
    AnalyzingRisks = 7,
    PreparingRecommendations = 8,
    Completed = 9,
    /// <summary>
    /// A single end stage for both; ScanOutcome tells them apart.
    /// </summary>
    FailedOrCancelled = 10,
}
