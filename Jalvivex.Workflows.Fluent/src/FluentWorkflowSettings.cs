/*
 * Shared state for the fluent builders: the workflow being built and its name.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Tasks;

namespace Jalvivex.Workflows.Fluent;

internal class FluentWorkflowSettings
{
    public string WorkflowName { get; set; }
    public IWorkflow Workflow { get; set; }
}
