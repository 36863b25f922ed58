/*
 * Workflow states covering scheduling, orchestration, execution, upgrade, cancellation and health
 * failures. Every member has an explicit number, from Unknown at 0 to HealthCheckFailed at 29, so
 * reordering members keeps each value.
 */
namespace Jalvivex.Workflows.Hosting.Contracts.Enums;

public enum WorkflowStatus
{
    Unknown = 0,
    New = 1,
    Started = 2,
    Running = 3,
    Stopped = 4,
    Paused = 5,
    Scheduling = 6,
    Scheduled = 7,
    Error = 8,
    Orchestrating = 9,
    Orchestrated = 10,
    SchedulingError = 11,
    Upgrading = 12,
    Testing = 13,
    UpgradeError = 14,
    ExecutorStartupError = 15,
    LoadError = 16,
    InActivation = 17,
    Active = 18,
    ReInitiated = 19,
    InIdle = 20,
    UpgradeAvailable = 21,
    Forcing = 22,
    ForceCancelling = 23,
    Cancelling = 24,
    FaultedByError = 25,
    ForceCancelledByError = 26,
    ForcedByError = 27,
    PerformanceEvaluationFailed = 28,
    HealthCheckFailed = 29
}
