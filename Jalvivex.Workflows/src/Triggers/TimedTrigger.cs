/*
 * Fires the workflow repeatedly after a random delay around Interval. DoEnableAsync runs the whole
 * wait-and-fire loop on the thread pool and awaits it, so enabling completes only when the loop
 * exits through the stop signal, cancellation or a rethrown error. Each pass stores the current
 * time as shared output and calls the periodic base Trigger with the context the trigger was
 * enabled with.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Triggers
{
    [WorkflowTaskCategory("Core Triggers")]
    [WorkflowTaskOutputDefinition(typeof(DateTimeOffset), Description = "Emits the timestamp of the point where the trigger event is fired.",
        IsDefault = true)]
    [Description("Triggers a workflow periodically based on a specified time interval and optional random tolerance.")]
    public sealed class TimedTrigger : WorkflowTaskPeriodicTriggerBase
    {
        private int _interval;
        private int _tolerance;

        [Category("0 - Task Specific")]
        [DisplayName("Interval")]
        [Description("The interval to wait in milliseconds.")]
        public int Interval
        {
            get => _interval;
            set { SetField(ref _interval, value); }
        }

        [Category("0 - Task Specific")]
        [DisplayName("Tolerance")]
        [Description("The random tolerance that has been added or substracted from the interval in milliseconds.")]
        public int Tolerance
        {
            get => _tolerance;
            set { SetField(ref _tolerance, value); }
        }

        public TimedTrigger()
        {
            Name = "Time Trigger";
        }

        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(false);
        }

        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(false);
        }

        public override string ToString()
        {
            return $"{Name} - Interval: {Interval}ms, Tolerance: {Tolerance}ms";
        }

        protected override async Task<bool> DoEnableAsync(IWorkflowDataContext context)
        {
            await Task.Run(async () =>
            {
                // Only the stop signal is tested here; cancellation is noticed through Task.Delay
                // or the check after it.
                while (!StopSignalReceived)
                {
                    try
                    {
                        // A new Guid's hash seeds a fresh Random on every pass, so triggers
                        // created at the same instant do not draw the same sequence.
                        var random = new Random(Guid.NewGuid().GetHashCode());
                        // Random.Next excludes the upper bound, so with Interval 1000 and
                        // Tolerance 200 the delay lies in 800..1199 ms. A negative tolerance or
                        // draw counts as 0, as in WaitTask.
                        var tolerance = Math.Max(0, Tolerance);
                        int rnd = Math.Max(0, tolerance == 0 ? Interval : random.Next(Interval - tolerance, Interval + tolerance));
                        await Task.Delay(rnd, CancellationToken);

                        // Rechecked after the wait, so a stop that arrived during the delay does
                        // not produce one more firing.
                        if (CancellationToken.IsCancellationRequested || StopSignalReceived)
                            break;

                        Logger.LogDebug("[{Trigger}] Trigger executing after {Delay}ms...", this, rnd);
                        // The enable context is normally non-null and is then reused for every
                        // firing; a clone from GetContext is taken only when it is null.
                        context ??= GetContext();
                        this.SetOutput<DateTimeOffset>(context, DateTimeOffset.Now, true);
                        Trigger(data: context);
                    }
                    catch (OperationCanceledException)
                    {
                        // Task.Delay throws TaskCanceledException, an OperationCanceledException,
                        // when the token is cancelled. That ends the loop quietly and lets
                        // DoEnableAsync return true.
                        Logger.LogWarning("Execution of trigger '{Trigger}' has been cancelled.", this);
                        break;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "An error occurred in timed trigger execution");
                        // Any other error ends the loop and propagates out of the awaited
                        // Task.Run, so EnableAsync logs it and rethrows.
                        throw;
                    }
                }
            });
            
            return true;
        }
    }
}
