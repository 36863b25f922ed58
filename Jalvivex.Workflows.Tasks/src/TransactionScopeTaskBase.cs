/*
 * Runs a two-slot child layout: slot 0 holds the scope branch and slot 1 the conclusion branch,
 * with EmptyTask marking an unused slot. DoAsync asks the subclass to run the scope through
 * DoScopedAsync and, if enabled, merges the returned context back. It then calls ConcludeAsync,
 * which runs slot 1 only if it holds a real task and DoConclusionAsync returns true. Subclasses
 * run the scope through DoExecuteScopeBranchAsync or DoSetupAndExecuteScopeBranchAsync, which by
 * default clone the context and store the caller's context under "_parent". ResetTasks fills both
 * slots so that AddScopeTask and AddConclusionTask can assign by index.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Tasks;

using Microsoft.Extensions.Logging;

using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core", "Logical")]
    [Description(
        "A scope task that executes its scoped branches first, then concludes with the conclusion branch. Note: The scope branch creates its own parent variable scope.")]
    public abstract class TransactionScopeTaskBase : ExpressionWorkflowTaskBase
    {
        private bool _doNotCreateIsolatedVariableScope;
        private bool _mergeScopeOutputIntoCurrentVariableSpaceIfPossible;

        protected TransactionScopeTaskBase()
        {
            DoNotAutoCancelChildren = true;
            Name = "Transaction Scope Task";
        }

        [Category("0 - Task Specific")]
        [DisplayName("Proceed with conclusion after error")]
        [Description("Proceed with the conclusion task even if an error occurs")]
        public virtual bool ProceedWithConclusionAfterError { get; set; }

        [Category("4 - State Machine & Threading")]
        [DisplayName("Do not create isolated variable scope")]
        [Description("If enabled, the task will not create an isolated variable scope for its scope-branch. This allows iterations to access data created in previous iterations.")]
        public bool DoNotCreateIsolatedVariableScope
        {
            get => _doNotCreateIsolatedVariableScope;
            set => SetField(ref _doNotCreateIsolatedVariableScope, value);
        }

        [Category("4 - State Machine & Threading")]
        [DisplayName("Merge Scope Output")]
        [Description("If enabled, the task will merge the output of the scope-branch into the current variable space if possible. " +
                     "\r\nNote: this can lead to naming collisions if the scope-branch creates variables with the same name as existing variables.")]
        public bool MergeScopeOutputIntoCurrentVariableSpaceIfPossible
        {
            get => _mergeScopeOutputIntoCurrentVariableSpaceIfPossible;
            set => SetField(ref _mergeScopeOutputIntoCurrentVariableSpaceIfPossible, value);
        }

        protected abstract Task<bool> DoConclusionAsync(IWorkflowDataContext context,
            IWorkflowDataContext scopedContext);

        protected abstract Task<IWorkflowDataContext?> DoScopedAsync(IWorkflowDataContext context);

        protected override async Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // An empty child list is rejected before either branch runs.
            if (Children == null || !Children.Any())
            {
                throw new InvalidOperationException("No children tasks defined");
            }

            // Stays null if DoScopedAsync throws or returns null, and in that case the conclusion
            // receives null despite the ! operator below.
            IWorkflowDataContext? scopedContext = null;
            try
            {
                scopedContext = await DoScopedAsync(context);
                if (scopedContext != null &&
                    MergeScopeOutputIntoCurrentVariableSpaceIfPossible)
                {
                    context.MergeFrom(scopedContext);
                }
            }
            catch (Exception ex)
            {
                // With ProceedWithConclusionAfterError set, the error is logged and swallowed so
                // the conclusion still runs; otherwise it is rethrown and the conclusion is
                // skipped.
                if (ProceedWithConclusionAfterError)
                {
                    Logger.LogError(ex, $"[{this}] Error occurred during scope execution");
                }
                else
                {
                    throw;
                }
            }

            await ConcludeAsync(context, scopedContext!);
            // Every path that does not throw returns false.
            return false;
        }

        protected async Task<IWorkflowDataContext?> DoSetupAndExecuteScopeBranchAsync(IWorkflowDataContext context, Action<IWorkflowDataContext> scopeSetupAction)
        {
            var parent = context;
            // The setup action works on a copy, and "_parent" links it back to the caller's
            // context unless isolation is turned off.
            var localScope = parent.Clone();
            if (DoNotCreateIsolatedVariableScope == false)
            {
                localScope.Set(parent, "_parent");
            }
            scopeSetupAction(localScope);
            return await DoExecuteScopeBranchAsync(context, localScope);
        }

        protected async Task<IWorkflowDataContext?> DoExecuteScopeBranchAsync(IWorkflowDataContext context, IWorkflowDataContext? scopedContext = null)
        {
            if (HasScopeTasks() == false)
            {
                return null;
            }

            // When DoNotCreateIsolatedVariableScope is set, the scopedContext argument is merged
            // into the caller's context, and the branch runs on the caller's context itself.
            if (!DoNotCreateIsolatedVariableScope)
            {
                var parent = context;
                context = context.Clone();
                context.Set(parent, "_parent");
            }

            if (scopedContext != null)
            {
                context.MergeFrom(scopedContext);
            }

            // Only slot 0 runs here; the returned context is the one the branch wrote to, which
            // DoAsync may merge back.
            await DoExecuteChildTask(context, Children[0], true);
            return context;
        }

        protected bool HasScopeTasks()
        {
            if (Children.Count == 0)
            {
                return false;
            }

            // EmptyTask is the placeholder ResetTasks puts in each slot, so it counts as no
            // branch.
            if (Children[0] is EmptyTask)
            {
                return false;
            }

            return true;
        }

        protected bool HasConcludeTasks()
        {
            if (Children.Count < 2)
            {
                return false;
            }

            if (Children[1] is EmptyTask)
            {
                return false;
            }

            return true;
        }

        public void AddScopeTask(IWorkflowTaskBase task)
        {
            // Assumes slot 0 exists, as ResetTasks creates it; a task that is not a
            // WorkflowTaskBase is stored as null.
            Children[0] = task as WorkflowTaskBase;
        }

        public void AddConclusionTask(IWorkflowTaskBase task)
        {
            Children[1] = task as WorkflowTaskBase;
        }

        public void ResetTasks()
        {
            // Leaves exactly two EmptyTask placeholders, so both slots exist but neither branch
            // runs until a real task replaces it.
            Children.Clear();
            Children.Add(new EmptyTask());
            Children.Add(new EmptyTask());
        }

        private async Task ConcludeAsync(IWorkflowDataContext context, IWorkflowDataContext scopedContext)
        {
            if (HasConcludeTasks() == false)
            {
                return;
            }

            // The subclass decides whether the conclusion runs; it runs on the caller's context,
            // not the scope context.
            if (await DoConclusionAsync(context, scopedContext))
            {
                await DoExecuteChildTask(context, Children[1], true);
            }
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
    }
}
