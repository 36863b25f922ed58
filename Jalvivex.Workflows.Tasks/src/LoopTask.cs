/*
 * Runs its scope branch (slot 0) again and again while the expression is true, then the
 * conclusion branch (slot 1). The expression is evaluated against the loop's own context before
 * each pass; with DoNotCreateIsolatedVariableScope the branch writes into that context, so it can
 * change what the expression sees.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core", "Logical")]
    [Description("A scope task that executes its scope branch while the expression is true, then concludes with the conclusion branch.")]
    public sealed class LoopTask : TransactionScopeTaskBase
    {
        public LoopTask()
        {
            Name = "Loop Task";
        }

        protected override Task<bool> DoConclusionAsync(IWorkflowDataContext context, IWorkflowDataContext scopedContext)
        {
            return Task.FromResult(true);
        }

        protected override async Task<IWorkflowDataContext> DoScopedAsync(IWorkflowDataContext context)
        {
            while (!StopSignalReceived && !CancellationToken.IsCancellationRequested && GetExpressionValue<bool>(context))
            {
                await DoExecuteScopeBranchAsync(context);
            }

            return null;
        }
    }
}
