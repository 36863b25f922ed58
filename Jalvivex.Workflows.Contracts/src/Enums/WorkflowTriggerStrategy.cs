using System.ComponentModel;

namespace Jalvivex.Workflows.Contracts.Enums
{
    /// <summary>
    /// Policies for a trigger that fires while the workflow may still be running, chosen through
    /// IWorkflow.SetTriggerStrategy; each Description attribute holds display text that can be read
    /// through reflection.
    /// </summary>
    public enum WorkflowTriggerStrategy
    {
        [Description("Wait for completion before starting the next execution.")]
        Default = 0,

        [Description("Start the next execution immediately.")]
        Immediate = 1,

        [Description("Skip the next execution if the workflow is already running.")]
        WaitForCompletion = 2,

        [Description("Skip the next execution if the workflow is already running.")]
        SkipWhenExecutionIsAlreadyRunning = 3
    }
}
