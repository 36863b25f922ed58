/*
 * Starts this task's child tasks in the background, either as a thread-pool work item or through
 * Task.Run, and can optionally block until they finish. One running flag, set under a lock in
 * DoAsync and cleared in a finally block by the background work, stops a second call from starting
 * another run while one is active unless WaitForBranchCompletion is on. With that option on,
 * DoAsync polls every 50 ms until the branch ends, a stop or cancellation arrives, or the base
 * reports full completion. DoAsync returns false on every path.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.CSharp;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A workflow-task that executes its scope-tasks in asynchronously.
    /// </summary>
    [WorkflowTaskCategory("Core", "Threading"), Description("A task that executes its scope-tasks asynchronously")]
    public sealed class AsyncTask : WorkflowTaskBase
    {
        /// <summary>
        /// True from the moment a run is launched until its background work exits; it is cleared
        /// without taking the lock.
        /// </summary>
        bool _isCurrentlyRunning = false;

        readonly Object _padLock = new object();
        bool _useThreadPool;

        /// <summary>
        /// Gets or sets true if we should use the thread pool to spawn
        /// off our task.
        /// </summary>
        [Category("0 - Task Specific"), DisplayName("Use Thread Pool"), Description("Use the thread pool to execute the task.")]
        public bool UseThreadPool
        { get { return _useThreadPool; } set { SetField(ref _useThreadPool, value, "UseThreadPool"); } }

        bool _waitForBranchCompletion;
        /// <summary>
        /// Gets or sets the flag determining whether we should wait for branch completion or not.
        /// </summary>
        [Category("0 - Task Specific"), DisplayName("Wait For Branch Completion"), Description("Wait for the branch completion before returning completion signal.")]
        public bool WaitForBranchCompletion
        {
            get { return _waitForBranchCompletion; }
            set { SetField(ref _waitForBranchCompletion, value, "WaitForBranchCompletion"); }
        }

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncTask"/> class.
        /// </summary>
        public AsyncTask()
        {
            Name = "Async Task";
        }
        #endregion

        #region AsyncTask methods

        /// <summary>
        /// Implement the method here for performing the operation.
        /// The method is spawned under a new task and cancellation is supported if the method utilizes the CancellationToken property.
        /// </summary>
        /// <param name="context">The workflow context data.</param>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // This check runs without the lock so that a rejected call doesn't contend for it. It
            // is repeated inside the lock because another caller may set the flag between the two
            // checks.
            if (_isCurrentlyRunning && !WaitForBranchCompletion)
            {
                return Task.FromResult(false);
            }
            lock (_padLock)
            {
                if (_isCurrentlyRunning && !WaitForBranchCompletion)
                {
                    return Task.FromResult(false);
                }
                // With WaitForBranchCompletion on, a call made while a run is active passes both
                // checks and launches another run.
                _isCurrentlyRunning = true;
                ExecuteAsyncTask(context);
            }
            // Waiting happens outside the lock so a caller blocked here doesn't hold up other
            // callers.
            WaitForCompletion();
            return Task.FromResult(false);
        }

        private void ExecuteAsyncTask(IWorkflowDataContext context)
        {
            if (UseThreadPool)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        // A stop signal that arrives before the pool picks up the item skips the
                        // children; the finally block still clears the flag.
                        if (StopSignalReceived) return;
                        // The pool thread blocks until the child run ends, because this callback
                        // cannot await.
                        DoExecuteChildrenTasksAsync(context, false, false).GetAwaiter().GetResult();
                    }
                    finally
                    {
                        _isCurrentlyRunning = false;
                    }
                });
            }
            else
            {
                Task.Run(async () =>
                {
                    try
                    {
                        await DoExecuteChildrenTasksAsync(context, false, false);
                    }
                    finally
                    {
                        _isCurrentlyRunning = false;
                    }
                }, CancellationToken).ContinueWith(_ => { _isCurrentlyRunning = false; }, TaskContinuationOptions.OnlyOnCanceled);
            }
        }

        private void WaitForCompletion()
        {
            if (WaitForBranchCompletion)
            {
                // Ends when the flag clears, a stop or cancellation arrives, or
                // CheckFullCompletion reports done; for a branch that takes about one second this
                // is roughly 20 polls.
                while (!StopSignalReceived && !CancellationToken.IsCancellationRequested && _isCurrentlyRunning && !CheckFullCompletion())
                {
                    // Wait with the token throws OperationCanceledException if cancellation
                    // happens during the delay.
                    Task.Delay(50, CancellationToken).Wait(CancellationToken);
                }
            }
        }

        /// <summary>
        /// Setup any resources needed for this task.
        /// </summary>
        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Tear-down any resources created for this task.
        /// </summary>
        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }

        #endregion
    }
}
