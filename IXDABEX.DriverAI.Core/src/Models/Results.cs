namespace IXDABEX.DriverAI.Core.Models;

/// <summary>Operation result with an explicit, actionable message.</summary>
/// <param name="Success">Whether the operation succeeded.</param>
/// <param name="Message">Human-readable result (Spanish, plain language).</param>
/// <param name="Code">Optional stable machine-readable code, e.g. "not_available".</param>
public sealed record OperationResult(bool Success, string Message, string? Code = null)
{
    /// <summary>A successful result with the given (or a generic) message.</summary>
    public static OperationResult Ok(string message = "Correcto") => new(true, message);

    /// <summary>A failed result with the given message and optional code.</summary>
    public static OperationResult Fail(string message, string? code = null) => new(false, message, code);

    /// <summary>A result signalling a capability that is unavailable on this system.</summary>
    public static OperationResult NotAvailable(string message) => new(false, message, "not_available");
}

/// <summary>Progress report for a long-running operation.</summary>
/// <param name="Stage">Current pipeline stage.</param>
/// <param name="Percent">0–100, or null when indeterminate.</param>
/// <param name="Message">Human-readable progress text.</param>
public sealed record ScanProgress(ScanStage Stage, double? Percent, string Message);

/// <summary>One device considered during a scan, with best driver and compatibility verdict.</summary>
public sealed record DriverScanItem
{
    /// <summary>The device that was examined.</summary>
    public required DeviceInfo Device { get; init; }

    /// <summary>Best matching driver candidate, if any.</summary>
    public DriverCandidate? BestCandidate { get; init; }

    /// <summary>Compatibility verdict for the best candidate.</summary>
    public CompatibilityResult? Compatibility { get; init; }

    /// <summary>True if the device was excluded from offers.</summary>
    public bool Excluded { get; init; }

    /// <summary>True when a newer, non-blocked driver is available than the installed one.</summary>
    public bool IsOutdated => Compatibility is { IsNewerThanInstalled: true, Classification: not CompatibilityClass.Blocked };

    /// <summary>True when the device has no problem, a driver installed, and is up to date.</summary>
    public bool IsStable => !Device.HasProblem && !IsOutdated && Device.Driver is not null;
}

/// <summary>Outcome of a hardware scan.</summary>
public sealed record ScanResult
{
    /// <summary>Identifier of this scan.</summary>
    public required Guid ScanId { get; init; }

    /// <summary>When the scan started.</summary>
    public DateTimeOffset StartedAt { get; init; }

    /// <summary>When the scan finished; null while still running.</summary>
    public DateTimeOffset? FinishedAt { get; init; }

    /// <summary>Coarse outcome.</summary>
    public ScanOutcome Outcome { get; init; }

    /// <summary>System fingerprint captured at scan time.</summary>
    public SystemProfile? System { get; init; }

    /// <summary>Per-device results.</summary>
    public IReadOnlyList<DriverScanItem> Items { get; init; } = [];

    /// <summary>Catalog source status note.</summary>
    public string CatalogStatus { get; init; } = "";

    /// <summary>Human-readable failure message.</summary>
    public string? Error { get; init; }

    /// <summary>Count of non-excluded devices with a newer compatible driver.</summary>
    public int OutdatedCount => Items.Count(i => i.IsOutdated && !i.Excluded);

    /// <summary>Count of healthy, up-to-date devices.</summary>
    public int StableCount => Items.Count(i => i.IsStable);

    /// <summary>Count of devices with an active Windows problem.</summary>
    public int ProblemCount => Items.Count(i => i.Device.HasProblem);

    /// <summary>Count of devices whose installed driver is reported as unsigned.</summary>
    public int UnsignedCount => Items.Count(static i => i.Device.Driver?.IsSigned == false);
}
