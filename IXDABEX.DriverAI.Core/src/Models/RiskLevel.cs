/*
 * Grades risk with explicit values 0 to 4, so levels compare numerically.
 */
namespace IXDABEX.DriverAI.Core.Models;
#pragma warning disable CA1008

public enum RiskLevel
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4,
}
#pragma warning restore CA1008
