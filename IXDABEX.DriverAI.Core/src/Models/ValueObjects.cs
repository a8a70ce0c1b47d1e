/*
 * Defines small enums for confidence, notification severity, finding kind, assistant status and
 * autopilot mode, each defaulting to its first member, such as Unknown or Manual.
 */
namespace IXDABEX.DriverAI.Core.Models;

public enum ConfidenceLevel
{
    Unknown,
    Low,
    Medium,
    High,
}

public enum NotificationSeverity
{
    Info,
    Success,
    Warning,
    Error,
    Security,
}

public enum FindingKind
{
    Confirmed,
    Warning,
    Hypothesis,
}

public enum AssistantStatus
{
    Available,
    Processing,
    Offline,
    NotConfigured,
    QuotaExhausted,
    ModelUnavailable,
    RateLimited,
}

public enum AutopilotMode
{
    Manual,
    Assisted,
    Supervised,
    ScheduledMaintenance,
}
