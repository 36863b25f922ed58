/*
 * Workflow task that does nothing: setup, execution and teardown each complete immediately with
 * false. NodeViewModelBase uses it as the initial TaskInstance.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Tasks;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

public class NullTask : WorkflowTaskBase
{
    protected override Task<bool> DoAsync(IWorkflowDataContext context)
    {
        return Task.FromResult(false);
    }

    protected override Task<bool> DoSetupAsync()
    {
        return Task.FromResult(false);
    }

    protected override Task<bool> DoTearDownAsync()
    {
        return Task.FromResult(false);
    }
}
