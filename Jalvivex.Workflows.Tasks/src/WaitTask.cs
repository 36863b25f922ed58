/*
 * Delays the workflow by Interval milliseconds, shifted by a random amount within Tolerance, and
 * stops early if the task's cancellation token fires.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

using Microsoft.Extensions.Logging;

using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core", "Logical", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Wait.png",
                          ContentProperty = "Interval")]
    [Description("A task that waits for a specific amount of time")]
    public sealed class WaitTask : WorkflowTaskBase
    {
        private int _interval;

        private int _tolerance;

        public WaitTask()
        {
            Name = "Wait Task";
        }

        [Category("0 - Task Specific")]
        [DisplayName("Interval")]
        [Description("The interval to wait in milliseconds.")]
        public int Interval
        {
            get => _interval;
            set => SetField(ref _interval, value);
        }

        [Category("0 - Task Specific")]
        [DisplayName("Tolerance")]
        [Description("The random tolerance that is added or subtracted from the interval in milliseconds.")]
        public int Tolerance
        {
            get => _tolerance;
            set => SetField(ref _tolerance, value);
        }

        protected override async Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Seeding from a new Guid's hash gives each run its own seed, even when several waits
            // start in the same instant.
            var random = new Random(Guid.NewGuid().GetHashCode());
            // Random.Next excludes its upper bound: Interval 1000 and Tolerance 100 give a delay
            // from 900 to 1099 ms, while Tolerance 0 skips the draw and waits exactly Interval.
            var tolerance = Math.Max(0, Tolerance);
            var rnd = Math.Max(0, tolerance == 0 ? Interval : random.Next(Interval - tolerance, Interval + tolerance));
            // Cancellation ends the wait with an exception, so the debug line below is logged only
            // after a full wait.
            await Task.Delay(rnd, CancellationToken);

            Logger.LogDebug("Waited for {Delay} ms.", rnd);

            return true;
        }

        protected override Task<bool> DoSetupAsync()
        {
            // called when the task has been initialized allowing reacting to properties
            return Task.FromResult(true);
        }

        protected override Task<bool> DoTearDownAsync()
        {
            // called when the task is no longer going to be used
            return Task.FromResult(true);
        }

        public override string ToString()
        {
            return $"{base.ToString()} - Waits for {Interval}ms with tolerance {Tolerance}ms.";
        }
    }
}
