/*
 * Names the stages of a driver install, plus its completed, failed, cancelled and rollback
 * outcomes.
 */
namespace IXDABEX.DriverAI.Core.Install;

public enum InstallState
{
    Pending,
    AwaitingApproval,
    Validating,
    Downloading,
    Verifying,
    BackingUp,
    Installing,
    VerifyingDevice,
    AwaitingRestart,
    Completed,
    Failed,
    Cancelled,
    RollbackRequired,
    RolledBack,
}
