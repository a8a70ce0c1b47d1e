namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>Global speed toggle (opt-in via --turbo) for faster catalog queries and downloads.
/// Security is unaffected: downloads are still hash-verified regardless of the concurrency setting.</summary>
public static class SpeedProfile
{
    /// <summary>Activate with: dotnet run -- --turbo</summary>
    public const string TurboArg = "--turbo";

    /// <summary>True when the user opted into the faster profile for this run.</summary>
    public static bool Turbo { get; set; }

    /// <summary>Parallel OEM catalog queries during the scan phase.</summary>
    public static int CatalogQueries => Turbo ? 10 : 6;

    /// <summary>Parallel verified downloads.</summary>
    public static int Downloads => Turbo ? 4 : 2;
}
