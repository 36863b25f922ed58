/*
 * Emits, as a bool, what IsContextErrorFlagged reports for the shared workflow data context, so a
 * later step can branch on it. It takes no inputs and no path, so it derives from WorkflowTaskBase
 * rather than the expression base.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that gets the last error state of the previous performed task within the workflow
    /// </summary>
    [WorkflowTaskCategory("Core Extensions", "Basic")]
    [WorkflowTaskOutputDefinition(typeof(bool), Description = "Emits a boolean value indicating if the previous task failed", IsDefault = true)]
    [Description("A task that checks if the previous task failed")]
    public sealed class GetTasksErrorStateTask : WorkflowTaskBase
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public GetTasksErrorStateTask()
        {
            Name = @"Has Previous Task Failed Task";
        }

        /// <summary>
        /// Performs a Wom Task Asynchronously
        /// </summary>
        /// <param name="context">The data context to use when performing the task</param>
        /// <returns>True if performed successfully</returns>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            SetOutput(context, IsContextErrorFlagged(context));

            // The task reports success whether or not the flag is set, so a flagged context does
            // not make this step return false.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Does task setup
        /// </summary>
        /// <returns>True if setup succeeded</returns>
        protected override Task<bool> DoSetupAsync()
        {
            // Nothing is prepared or released, so both hooks just succeed.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Does task tear-down
        /// </summary>
        /// <returns>True if tear-down succeeded</returns>
        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }
    }
}
