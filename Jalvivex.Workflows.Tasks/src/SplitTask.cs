/*
 * Runs the task's children either all at once on the thread pool or one after another through the
 * base class's child execution. In both modes DoAsync returns false, so the engine does not run
 * the children again after this task has run them itself. ExecuteAsynchronous picks the mode, and
 * setup and tear down have nothing to do.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Constants;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that splits the execution.
    /// Splitting means, that the children tasks are executed in parallel or sequentially (based on user definition).
    /// </summary>
    [WorkflowTaskCategory("Core", "Logical", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Split.png")]
    [Description("A task that executes its children tasks in parallel or sequentially")]
    public sealed class SplitTask : WorkflowTaskBase
    {
        #region Public Properties
        /// <summary>
        /// If set, all children tasks will be executed asynchronously.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Execute Asynchronous")]
        [Description("Execute all children tasks asynchronously.")]
        public bool ExecuteAsynchronous
        {
            get => _executeAsynchronous;
            set => SetField(ref _executeAsynchronous, value, nameof(ExecuteAsynchronous));
        }
        #endregion

        /// <summary>
        /// initializes a new instance of the <see cref="SplitTask"/> class.
        /// </summary>
        public SplitTask()
        {
            // By default, we want to disable the implicit cancellation of children tasks
            DoNotAutoCancelChildren = true;

            Name = "Split Task";
        }

        /// <summary>
        /// Does the actual work.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        protected override async Task<bool> DoAsync(IWorkflowDataContext context)
        {
            if (ExecuteAsynchronous)
            {
                var tasks = new List<Task>();
                // The children are copied to an array first so that changes to Children during the
                // run do not affect the loop. Each lambda captures its own loop-local child.
                var cachedChildren = Children.ToArray();
                for (var i = 0; i < cachedChildren.Length; i++)
                {
                    var child = cachedChildren[i];
                    // All children receive the same context instance, so parallel children share
                    // its data.
                    tasks.Add(Task.Run(() => child.ExecuteAsync(context), CancellationToken));
                }

                // Removes children as they finish, one at a time. A stop signal or cancellation
                // ends the wait early, leaving the remaining children running. WhenAny returns the
                // finished task without rethrowing its exception, so a failing child does not fail
                // this loop.
                while (tasks.Any() && !StopSignalReceived && !CancellationToken.IsCancellationRequested)
                {
                    var finishedTask = await Task.WhenAny(tasks);
                    tasks.Remove(finishedTask);
                }

                // Returning false stops the engine from running the children a second time.
                return false;
            }

            // Synchronous execution
            await DoExecuteChildrenTasksAsync(context, false, false);

            // Same reason as the parallel branch: the children have already run here.
            return false;
        }

        /// <summary>
        /// Does the tear down work.
        /// </summary>
        /// <returns></returns>
        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Does the set up work.
        /// </summary>
        /// <returns></returns>
        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        private bool _executeAsynchronous;
    }
}
