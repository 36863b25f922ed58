/*
 * Empties the list given as the step's input in place and emits that same list object, so any
 * other holder of the reference also sees it empty; setup and teardown do nothing.
 */
using System.Collections;
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core", "Basic")]
    [WorkflowTaskInputDefinition(typeof(IList), Description = "Expects an IList<> collection.",  IsDefault = true, IsRequired = true)]
	[WorkflowTaskOutputDefinition(typeof(IList), Description = "Emits an IList<> collection.",  IsDefault = true)]
	[Description("A task that clears a collection")]
    public sealed class ClearCollectionTask : WorkflowTaskBase
    {
        public ClearCollectionTask()
        {
            Name = "Clear Collection Task";
        }

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            var collection = GetInput<IList>(context);

            // Clear goes through the non-generic IList interface, so any list type implementing it
            // is accepted, and a read-only list can refuse it with an exception.
            collection.Clear();

            SetOutput(context, collection, true);

            return Task.FromResult(true);
        }

        protected override Task<bool> DoSetupAsync()
        {
            // no-op
            return Task.FromResult(true);
        }

        protected override Task<bool> DoTearDownAsync()
        {
            // no-op
            return Task.FromResult(true);
        }
    }
}
