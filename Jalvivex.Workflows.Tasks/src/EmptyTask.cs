/*
 * Does nothing in all three steps and always reports success without setting any output. This
 * makes it usable as a placeholder or join point in a workflow.
 */
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;

namespace Jalvivex.Workflows.Tasks
{
    public class EmptyTask : WorkflowTaskBase
    {
        public EmptyTask()
        {
            Name = "Empty Task";
        }

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            return Task.FromResult(true);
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
