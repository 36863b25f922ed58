/*
 * Fires the workflow once per enable: DoEnableAsync queues a thread-pool task that calls Trigger
 * with the enable context and then stops the trigger, and it returns true without waiting for that
 * task.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Triggers
{
    /// <summary>
    /// A workflow trigger that initiates a workflow execution once when enabled, without any periodic or conditional checks.
    /// </summary>
    [WorkflowTaskCategory("Core Triggers")]
    [WorkflowTaskOutputDefinition(typeof(IWorkflowDataContext), Description = "Emits the workflow data context when the trigger is activated.",
        IsDefault = true)]
    [Description("Triggers a workflow once when enabled, without any periodic or conditional checks.")]
    public sealed class OneTimeTrigger : WorkflowTaskTriggerBase
    {
        public OneTimeTrigger()
        {
            Name = "Onetime Trigger";
        }

        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(false);
        }

        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(false);
        }

        public override string ToString()
        {
            // Reports Started whether or not the single firing has happened yet.
            return $"{Name} - Started";
        }

        protected override Task<bool> DoEnableAsync(IWorkflowDataContext context)
        {
            // If CancellationToken is already cancelled when this is queued, Task.Run never runs
            // the delegate, so neither the firing nor the stop happens; StopAsync runs only after
            // Trigger returns.
            _ = Task.Run(async () =>
            {
                Trigger(context: context);
                await StopAsync();
            }, CancellationToken);

            return Task.FromResult(true);
        }
    }
}
