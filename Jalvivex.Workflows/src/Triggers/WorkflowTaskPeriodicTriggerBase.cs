using System;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Triggers
{
    /// <summary>
    /// Base class for periodic triggers that activate workflows at regular intervals.
    /// </summary>
    public abstract class WorkflowTaskPeriodicTriggerBase : WorkflowTaskTriggerBase
    {
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            return Task.FromResult(false);
        }

        public override void Trigger(bool avoidResetStates = false, IWorkflowDataContext data = null)
        {
            IWorkflowDataContext context = data ?? GetContext();
            
            // Set the local output to the timestamp of the event and pass the previous output on as shared output
            var now = DateTimeOffset.Now;
            // The previous task's output is read before this trigger's local output is replaced,
            // so it can still be passed on.
            var previousOutput = GetPreviousTaskOutput(context);
            
            this.SetOutput<DateTimeOffset>(context, now, false);
            // The timestamp is kept as the local output and the previous output becomes the shared
            // output for the children.
            SetOutput(context, previousOutput, true);
            
            Logger.LogDebug("Periodic trigger fired at {Timestamp}", now);
            base.Trigger(avoidResetStates, context);
        }
    }
}
