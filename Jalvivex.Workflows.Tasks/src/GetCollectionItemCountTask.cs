/*
 * Counts the items of a collection input and emits the count as an int, emitting zero when neither
 * input provides a collection.
 */
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core", "Basic")]
    [WorkflowTaskInputDefinition(typeof(IEnumerable), Description = "A collection of items", IsDefault = true, IsRequired = true)]
    [WorkflowTaskInputDefinition(typeof(IList), Description = "A collection of items", IsOptional = true)]
    [WorkflowTaskOutputDefinition(typeof(int), Description = "Emits the item count", IsDefault = true)]
    [Description("A task that gets the item count of a collection")]
    public sealed class GetCollectionItemCountTask : WorkflowTaskBase
    {
        /// <inheritdoc />
        public GetCollectionItemCountTask()
        {
            Name = "Get Collection Item Count Task";
        }

        /// <inheritdoc />
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            IEnumerable enumerable = GetInput<IEnumerable>(context);
            // The IList input is only read when no IEnumerable input was found.
            enumerable ??= GetInput<IList>(context);

            // Cast<object> lets non-generic sequences be counted; for example a three-element
            // array gives 3 and a missing input gives 0, while a lazily produced sequence is
            // enumerated in full.
            var result = enumerable?.Cast<object>().Count() ?? 0;
            
            SetOutput(context, result);
            return Task.FromResult(true);
        }

        /// <inheritdoc />
        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        /// <inheritdoc />
        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }

    }
}
