/*
 * Plain status records for a hosted workflow, its execution options and a host node. Status,
 * schedule and tags are kept as free-form strings. No type here validates or computes anything,
 * and ToString gives short labels only.
 */
namespace Jalvivex.Workflows.Contracts.Services
{
    public sealed class HostedWorkflowExecutionOptions
    {
        public string ScheduleBehavior { get; set; }
        public string CronExpression { get; set; }
        public int MaxRetries { get; set; }
        public string Tags { get; set; }
    }

    public sealed class HostedWorkflowInfo
    {
        public System.Guid Id { get; set; }
        public System.Guid ContentWorkflowId { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public bool IsActive { get; set; }
        public bool HasError { get; set; }
        public string Error { get; set; }
        public string Schedule { get; set; }
        public string ScheduleBehavior { get; set; }
        public string CronExpression { get; set; }
        public string Tags { get; set; }
        public string CurrentTask { get; set; }
        public string LastTask { get; set; }
        public string Orchestrator { get; set; }
        public string Executor { get; set; }
        public int RetryCount { get; set; }
        public int MaxRetries { get; set; }
        public System.DateTimeOffset? LastHealthCheck { get; set; }
        public System.DateTimeOffset? ExecutionStartedOn { get; set; }
        public System.DateTimeOffset? ExecutionCompletedOn { get; set; }
        public System.DateTimeOffset? ModifiedOn { get; set; }

        /// <summary>
        /// Null parts concatenate as empty text: Name "Import" with a null Status gives "Import
        /// ()".
        /// </summary>
        public override string ToString() => Name + " (" + Status + ")";
    }

    public sealed class HostedNodeInfo
    {
        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Role { get; set; }
        public string HostName { get; set; }
        public bool IsOnline { get; set; }
        public int PerformanceScore { get; set; }
        public string Tags { get; set; }
        public System.DateTimeOffset? LastHealthCheck { get; set; }

        /// <summary>
        /// For example, Name "n1" with Type "Worker" gives "n1 [Worker]".
        /// </summary>
        public override string ToString() => Name + " [" + Type + "]";
    }
}
