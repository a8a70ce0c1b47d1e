namespace IXDABEX.DriverAI.Licensing;

/// <summary>
/// Result of evaluating a licence. Every state other than Active carries the Free plan, so Has
/// answers from the plan in effect.
/// </summary>
public sealed record LicenseStatus(LicenseState State, PlanDefinition Plan, DateTimeOffset? ExpiresAt, string Message)
{
    public string DisplayName => Plan.Name;

    public bool Has(Feature f) => (Plan.Features & f) == f;
}
