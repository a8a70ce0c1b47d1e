/*
 * Groups the enums used to sort and grade drivers: listing tabs, compatibility class, signature
 * state and catalog validation status.
 */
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
}

public enum CompatibilityClass
{
    Recommended,
    Optional,
    Caution,
    Unverified,
    Blocked,
}

public enum SignatureState
{
    Unknown,
    Valid,
    /// <summary>
    /// Separates WHQL-signed drivers from other validly signed ones.
    /// </summary>
    ValidWhql,
    Invalid,
    Unsigned,
    NotSupportedOnPlatform,
    Revoked,
}

public enum ValidationStatus
{
    Pending,
    Validated,
    Rejected,
    Withdrawn,
}
