/*
 * Holds the state of one workflow: content, scheduling mode and cron text, status, nullable
 * orchestrator and executor Guids, execution times, retry counters and trigger history. ToString
 * gives a one-line summary.
 */
using System;
using Jalvivex.Workflows.Hosting.Contracts.Enums;

namespace Jalvivex.Workflows.Hosting.Contracts.Data;

public sealed class WorkflowEntity : BaseEntity
{
    public string Name { get; set; }
    public byte[] Content { get; set; }
    public Guid? ContentWorkflowId { get; set; }
    public ScheduleBehavior ScheduleBehavior { get; set; }
    public string CronExpression { get; set; }
    public WorkflowStatus Status { get; set; }
    public string Error { get; set; }
    public Guid? Orchestrator { get; set; }
    public Guid? Executor { get; set; }
    /// <summary>
    /// Set to the local time at construction, so a new entity is not null here until something
    /// assigns null.
    /// </summary>
    public DateTimeOffset? LastHealthCheck { get; set; } = DateTimeOffset.Now;
    public string Tags { get; set; }
    public DateTimeOffset? ExecutionStartedOn { get; set; }
    public DateTimeOffset? ExecutionCompletedOn { get; set; }
    public string CurrentTask { get; set; }
    public string LastTask { get; set; }
    public int MaxRetries { get; set; }
    public int RetryCount { get; set; }
    public DateTimeOffset? LastTriggeredAt { get; set; }
    public DateTimeOffset? LastTriggeredIterationEndedAt { get; set; }
    public string LastTriggerName { get; set; }

    /// <summary>
    /// Id comes from the base entity, and null Guids print as empty. For example, Id 5, Name "Sync"
    /// and Status Running give "Workflow '5-Sync' Status: Running O: E: Health:...".
    /// </summary>
    public override string ToString() =>
        $"Workflow '{Id}-{Name}' Status: {Status} O:{Orchestrator} E:{Executor} Health:{LastHealthCheck}";
}
