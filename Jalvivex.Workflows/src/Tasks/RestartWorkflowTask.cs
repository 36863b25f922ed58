/*
 * Task that, when run, stops the workflow it belongs to and starts it again with a null argument;
 * setup and teardown do nothing but report success.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// Represents a task that restarts the entire workflow.
    /// </summary>
    [WorkflowTaskCategory("Core Extensions")]
    [Description("This task restarts the entire workflow")]
    public class RestartWorkflowTask : WorkflowTaskBase
    {
        public RestartWorkflowTask()
        {
            Name = "Restart Workflow Task";
            UseGlobalVariable = true;
        }

        protected override async Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Stop is awaited before start, so the restart begins only after the running instance
            // has finished stopping; the method then returns false.
            var wf = GetWorkflow(context);
            await wf.StopAsync();
            await wf.StartAsync(null);
            return false;
        }

        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }
    }
}
