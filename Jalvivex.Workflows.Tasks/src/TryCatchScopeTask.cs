/*
 * Runs the scope branch inside its own try/catch so errors do not reach the base class handler. It
 * sets the task's output to true when the branch threw and false when it finished.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Tasks;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks;

[WorkflowTaskCategory("Core", "Logical")]
[WorkflowTaskOutputDefinition(typeof(bool), Description = "Provides a bool indicating whether an error has occurred (true) or not.", IsDefault = true)]
[Description("A scope task that executes its children tasks within a try-catch block. If an error occurs, it will be logged and the output will be set accordingly.")]
public sealed class TryCatchScopeTask : TransactionScopeTaskBase
{
    public TryCatchScopeTask()
    {
        Name = "Try Catch Scope Task";
    }

    [Browsable(false)]
    [JsonIgnore]
    public new bool ProceedWithConclusionAfterError { get; set; }

    [Browsable(false)]
    [JsonIgnore]
    public override string Expression { get; set; }

    protected override Task<bool> DoConclusionAsync(IWorkflowDataContext context, IWorkflowDataContext scopedContext)
    {
        // Always true, so the conclusion runs whenever slot 1 holds a real task, whether or not an
        // error occurred.
        return Task.FromResult(true);
    }

    protected override async Task<IWorkflowDataContext> DoScopedAsync(IWorkflowDataContext context)
    {
        try
        {
            var result = await DoExecuteScopeBranchAsync(context);
            SetOutput(context, false);
            return result;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "TryCatchScope -> {Exception}", ex.Message);
            // The exception is stored in the outer context, and that context itself is returned
            // rather than a scope clone.
            SetErrorStateInContext(context, ex);
            SetOutput(context, true);
            return context;
        }
    }
}
