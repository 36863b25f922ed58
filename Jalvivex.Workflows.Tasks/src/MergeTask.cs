/*
 * Joins branches. Each branch that leads into it (a parent) executes it once. As an AND gate it
 * lets only the arrival that completes the set of parents go on to its children, and the earlier
 * arrivals end there; otherwise every arrival goes on. With SynchronizeThreads the arrivals are
 * handled one at a time.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core", "Threading")]
    [Description("A task that merges several branches into one")]
    public sealed class MergeTask : WorkflowTaskBase
    {
        private readonly SemaphoreSlim _arrivalLock = new(1, 1);
        private int _arrivals;
        private bool _synchronizeThreads;
        private bool _treatAsAndGate;

        public MergeTask()
        {
            Name = "Merge Task";
            DoNotAutoCancelChildren = true;
        }

        [Category("0 - Task Specific")]
        [DisplayName("Synchronize Threads")]
        [Description("Handles the arriving branches one at a time.")]
        public bool SynchronizeThreads
        {
            get => _synchronizeThreads;
            set => SetField(ref _synchronizeThreads, value);
        }

        [Category("0 - Task Specific")]
        [DisplayName("Treat As And Gate")]
        [Description("Continues only once every incoming branch has arrived.")]
        public bool TreatAsAndGate
        {
            get => _treatAsAndGate;
            set => SetField(ref _treatAsAndGate, value);
        }

        protected override async Task<bool> DoAsync(IWorkflowDataContext context)
        {
            if (SynchronizeThreads) await _arrivalLock.WaitAsync(CancellationToken);
            try
            {
                if (!TreatAsAndGate) return true;

                var arrivals = Interlocked.Increment(ref _arrivals);
                if (arrivals < Math.Max(1, Parents.Count)) return false;

                Interlocked.Exchange(ref _arrivals, 0);
                return true;
            }
            finally
            {
                if (SynchronizeThreads) _arrivalLock.Release();
            }
        }

        protected override Task<bool> DoSetupAsync()
        {
            Interlocked.Exchange(ref _arrivals, 0);
            return Task.FromResult(true);
        }
    }
}
