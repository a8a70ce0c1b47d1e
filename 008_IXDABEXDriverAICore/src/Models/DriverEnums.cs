namespace IXDABEX.DriverAI.Core.Models;

/// <summary>Pestañas del listado de drivers.</summary>
public enum DriverTab
{
    All,
    Recommended,
    Optional,
    Outdated,
    Missing,
    Stable,
    Incompatible,
    WithProblems,
    Unverified,
    Excluded,
    NonRecommended = Optional,
}

/// <summary>
/// Ordered from most to least acceptable.
/// </summary>
public enum CompatibilityClass
{
    Recommended,
    Optional,
    Caution,
    Unverified,
    Blocked,

    // Names that callers use for the members above, in the same rising order of strictness.
    Compatible = Recommended,
    Installable = Recommended,
    EligibleWithCaution = Optional,
    ManualOnly = Optional,
    Genericizable = Caution,
    Riesgoso = Caution,
    AdministrativeReview = Unverified,
    Untested = Unverified,
    InstalledUnverifiable = Unverified,
    Incompatible = Blocked,
    NotCompatible = Blocked,
    NotInstallable = Blocked,
}

/// <summary>
/// Unknown is the zero value, so an unset signature reads as Unknown.
/// </summary>
public enum SignatureState
{
    Unknown,
    Valid,
    ValidWhql,
    Invalid,
    Unsigned,
    NotSupportedOnPlatform,
    Revoked,
    NotSigned = Unsigned,
}

public enum ValidationStatus
{
    Pending,
    Validated,
    Rejected,
    Withdrawn,
    /// <summary>Validated by the remote source itself (Windows Update).</summary>
    ValidatedRemote = Validated,
}
