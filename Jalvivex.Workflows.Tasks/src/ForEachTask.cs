/*
 * Runs the scope's child tasks once for each item of a collection, either one after another or all
 * started at once. DoScopedAsync finds the collection, then calls ProcessItemAsync per item, which
 * puts the item into the scope and hands off to DoSetupAndExecuteScopeBranchAsync. Stop signals
 * and cancellation are checked before each item, and ProceedIterationOnError decides whether a
 * failing item is logged or rethrown. DoScopedAsync returns null on every path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core", "Logical", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Loop.png")]
    [WorkflowTaskInputDefinition(typeof(IEnumerable),
        Description = "Expects an object of type IEnumerable.",
        IsRequired = true,
        IsDefault = true)]
    [WorkflowTaskOutputDefinition(typeof(object),
        Description = "Emits the current item of the iteration.",
        IsDefault = true)]
    [Description("A task that iterates over a collection and executes its scope-tasks for each item")]
    public sealed class ForEachTask : TransactionScopeTaskBase
    {
        private string _elementVariableName;

        /// <summary>
        /// Gets or sets a value indicating whether to proceed on exceptions, if a single iteration fails.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Proceed iteration on error")]
        [Description("Proceed with the next iteration if an error occurs")]
        public bool ProceedIterationOnError { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether parallelism is enabled. Default is false.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("As Parallel")]
        [Description("Execute the iterations in parallel")]
        public bool AsParallel { get; set; }

        /// <summary>
        ///     Name of the variable to use for the element in the iteration.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Element Variable Name")]
        [Description("The name of the variable to store the current element in each iteration.\r\nIt's defaulting to the output-variable / typed name when not set.")]
        public string ElementVariableName
        {
            get => _elementVariableName;
            set => SetField(ref _elementVariableName, value);
        }

        public ForEachTask()
        {
            Name = "For Each Task";
        }

        /// <inheritdoc />
        protected override Task<bool> DoConclusionAsync(IWorkflowDataContext context, IWorkflowDataContext scopedContext)
        {
            return Task.FromResult(true);
        }

        /// <inheritdoc />
        protected override async Task<IWorkflowDataContext> DoScopedAsync(IWorkflowDataContext context)
        {
            // A non-blank Expression wins over the input; if the chosen source gives null, the
            // previous task's output is used, but only when it is IEnumerable; for example a
            // previous List<int> of three items gives three iterations.
            var enumerable = (!string.IsNullOrWhiteSpace(Expression) ? ResolveExpression<IEnumerable>() : GetInput<IEnumerable>(context))
                   ?? GetPreviousTaskOutput(context) as IEnumerable;

            if (enumerable == null)
            {
                Logger.LogError($"No enumerable provided");
                throw new InvalidOperationException($"No enumerable provided");
            }

            if (AsParallel)
            {
                var tasks = new List<Task>();
                // Every item's ProcessItemAsync is started before any is awaited, so the branches
                // can run concurrently on the same outer context.
                foreach (var item in enumerable)
                {
                    tasks.Add(ProcessItemAsync(context, item));
                }

                await WaitTasks(tasks);
            }
            else
            {
                foreach (var item in enumerable)
                {
                   // A false result only comes from the stop and cancellation check, so the loop
                   // ends at the first item reached after a stop.
                   var result = await ProcessItemAsync(context, item);

                    if (!result)
                    {
                        return null;
                    }
                }
            }


            return null;
        }

        private async Task WaitTasks(List<Task> tasks)
        {
            // Each finished task is removed as it completes; the loop leaves when all are done or
            // when a stop or cancellation is seen, without awaiting the rest; Task.WhenAny
            // hands back a faulted task without rethrowing, so it is awaited to surface the exception.
            while (tasks.Any() && !StopSignalReceived && !CancellationToken.IsCancellationRequested)
            {
                var task = await Task.WhenAny(tasks);
                tasks.Remove(task);
                await task;
                task.Dispose();
            }
        }

        private async Task<bool> ProcessItemAsync(IWorkflowDataContext context, object item)
        {
            try
            {
                // Checked only before the branch starts, so an item already running is not
                // interrupted here.
                if (StopSignalReceived || CancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                await DoSetupAndExecuteScopeBranchAsync(context, (scope) =>
                {
                    // With ElementVariableName set, the item is stored under that name in the
                    // scope; otherwise it goes to the task's default output variable.
                    if (!string.IsNullOrWhiteSpace(ElementVariableName))
                    {
                        SetOutput(scope, ElementVariableName, item);
                    }
                    else
                    {
                        SetOutput(scope, item);
                    }
                });
            }
            catch (Exception ex)
            {
                if (ProceedIterationOnError)
                {
                    Logger.LogError(ex, $"[{this}] Error occured during iteration");
                }
                else
                {
                    // In sequential mode the rethrow ends the loop and leaves DoScopedAsync; in
                    // parallel mode it faults this item's task.
                    throw;
                }
            }

            // True is also returned when an error was logged and skipped, so the sequential loop
            // goes on.
            return true;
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
