namespace IXDABEX.DriverAI.Core.Models;

public enum ConfidenceLevel
{
    /// <summary>
    /// Unknown is the zero default, ranked below Low.
    /// </summary>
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
    Attention = Warning,
}

public enum FindingKind
{
    Confirmed,
    Warning,
    Hypothesis,
    ConfirmedProblem = Confirmed,
    Verified = Confirmed,
    RepetitivePattern = Warning,
    Correlation = Hypothesis,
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
    Ready = Available,
    Connecting = Processing,
    ConfiguredNoKey = NotConfigured,
    QuotaOrBilling = QuotaExhausted,
}

public enum AutopilotMode
{
    /// <summary>
    /// Manual is the zero value, so it is the default mode.
    /// </summary>
    Manual,
    Assisted,
    Supervised,
    ScheduledMaintenance,
    Assistive = Assisted,
}
