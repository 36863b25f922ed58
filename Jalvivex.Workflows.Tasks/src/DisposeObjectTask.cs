/*
 * Disposes an IDisposable taken from the task input or, failing that, from the previous task's
 * output. It logs each disposal at debug level. When neither source holds a disposable object, it
 * does nothing and still reports success. No output is set.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions", "Runtime")]
    [WorkflowTaskInputDefinition(typeof(IDisposable), Description = "Expects a type that inherits IDisposable.", IsRequired = true, IsDefault = true)]
    [Description("A task that disposes a given object.")]
    public sealed class DisposeObjectTask : WorkflowTaskBase
    {
        public DisposeObjectTask()
        {
            Name = "Dispose Object Task";
        }

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // The previous task's output is used only if it is IDisposable; any other type becomes
            // null through the as cast and is ignored.
            var vObject = GetInput<IDisposable>(context) ?? GetPreviousTaskOutput(context) as IDisposable;
            if (vObject != null)
            {
                vObject.Dispose();
                // Logged after Dispose returned, so the message appears only when disposal did not
                // throw.
                Logger.LogDebug("Object {Disposable} disposed.", vObject);
            }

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
