/*
 * Shared lifecycle for triggers. EnableAsync keeps a clone of the given context as a template and
 * calls the subclass's DoEnableAsync; GetContext hands out further clones of it, so EnableAsync
 * must run first. Trigger stamps a new session id on the context, marks the trigger running and
 * runs all child tasks. It does so either on the calling thread under a non-blocking lock,
 * skipping overlapping firings, or on the thread pool without any lock. Events are raised at each
 * stage, and errors stop the first child rather than the whole workflow.
 */
using Jalvivex.Workflows.Contracts.Constants;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Events;
using Jalvivex.Workflows.Contracts.Tasks;
using Jalvivex.Workflows.Contracts.Triggers;
using Jalvivex.Workflows.Tasks;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Triggers
{
    /// <summary>
    /// Base class for workflow task triggers.
    /// </summary>
    public abstract class WorkflowTaskTriggerBase : WorkflowTaskBase, IWorkflowTaskTriggerBase
    {
        private bool _ignoreRunningState;
        private bool _triggerAsynchronous;
        /// <summary>
        /// Template context set by EnableAsync; it is null until then, so GetContext fails before
        /// enabling.
        /// </summary>
        private IWorkflowDataContext _workflowDataContext;
        /// <summary>
        /// Guards only the synchronous path, allowing one synchronous firing at a time per trigger.
        /// </summary>
        private readonly object _lock = new ();

        /// <inheritdoc />
        protected abstract Task<bool> DoEnableAsync(IWorkflowDataContext context);

        /// <inheritdoc/>
        internal override void PushEvent(WorkflowTaskEventArgs eventArgs)
        {
            // Iterates a snapshot, so a child list changed by a handler does not break the
            // enumeration.
            foreach (WorkflowTaskBase child in Children.ToArray())
            {
                child.PushEvent(eventArgs);
            }
        }

        /// <inheritdoc/>
        [Category("4 - State Machine & Threading")]
        [DisplayName("Ignore running state")]
        [Description("If enabled, the task will ignore the running state and execute the task even if it's already running.")]
        [Browsable(false)]
        public virtual bool IgnoreRunningState
        {
            get => _ignoreRunningState;
            set { SetField(ref _ignoreRunningState, value); }
        }

        /// <inheritdoc/>
        [Category("4 - State Machine & Threading")]
        [DisplayName("Trigger Asynchronous")]
        [Description("If enabled, the task will trigger asynchronously without blocking the caller.")]
        public virtual bool TriggerAsynchronous
        {
            get => _triggerAsynchronous;
            set { SetField(ref _triggerAsynchronous, value); }
        }

        /// <inheritdoc/>
        public virtual void Trigger(bool avoidResetStates = false, IWorkflowDataContext context = null)
        {
            Logger.LogDebug("Trigger received from '{Trigger}'", this);
            bool skipped = false;

            try
            {
                context ??= GetContext();
                // Each firing gets a new session identifier, even when the caller passes the same
                // context again, as TimedTrigger does.
                context.SessionIdentifier = Guid.NewGuid();
                IsRunning = true;
                RaiseEvent(WorkflowTaskEventIds.TriggerFired, trigger: this);

                // In asynchronous mode the children are only scheduled, so TriggerCompleted is
                // raised and IsRunning cleared before they actually run.
                if (TriggerAsynchronous)
                {
                    TriggerAsynchronously(avoidResetStates, context);
                }
                else if (!TriggerSynchronously(avoidResetStates, context))
                {
                    // Another firing still runs: it raises the completion and clears IsRunning.
                    skipped = true;
                    return;
                }

                // Raise an event that the trigger has been completed
                RaiseEvent(WorkflowTaskEventIds.TriggerCompleted, trigger: this);
            }
            catch (Exception ex)
            {
                // Exceptions from setting up either path or from the synchronous run land here and
                // do not reach the caller; Wait throws OperationCanceledException on cancellation.
                HandleTriggerException(ex);
            }
            finally
            {
                if (!skipped)
                {
                    IsRunning = false;
                }
            }
        }
        
        
        public virtual async Task<bool> EnableAsync(IWorkflowDataContext context)
        {
            try
            {
                // Clone the context to ensure that each execution of the trigger has its own context
                IWorkflowDataContext clonedContext = context.Clone();
                // Stored before DoEnableAsync runs, because subclasses call GetContext from inside
                // it or from work it starts.
                _workflowDataContext = clonedContext;
                
                RaiseEvent(WorkflowTaskEventIds.TriggerEnabled, trigger: this);
                // The result is whatever the subclass returns; for TimedTrigger this await lasts
                // until its loop ends.
                return await DoEnableAsync(clonedContext).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to enable trigger {Name}: {ErrorMessage}", Name, ex.Message);
                throw; // Re-throw since this is part of the workflow setup
            }
        }
        

        public virtual async Task<bool> DisableAsync()
        {
            try
            {
                RaiseEvent(WorkflowTaskEventIds.TriggerDisabled, trigger: this);
                // The disabled event is raised before stopping, and any failure is logged and
                // reported as false rather than thrown.
                await StopAsync().ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to disable trigger {Name}: {ErrorMessage}", Name, ex.Message);
                return false;
            }
        }

        protected IWorkflowDataContext GetContext()
        {
            // Every call returns a new clone, so callers can write output into it without touching
            // the template or each other.
            return _workflowDataContext.Clone();
        }

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            return Task.FromResult(false);
        }

        #region Private Methods

        private void TriggerAsynchronously(bool avoidResetStates, IWorkflowDataContext context)
        {
            if (!avoidResetStates)
            {
                // Children are reset on the caller's thread before the work is scheduled.
                ResetChildTasks();
            }

            // Errors inside the background run are logged here and never reach Trigger's catch or
            // HandleTriggerException.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ExecuteTriggerAsync(context).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Asynchronous trigger execution failed: {ErrorMessage}", ex.Message);
                }
            }, CancellationToken);
        }

        /// <returns>False when another firing holds the lock and this one is skipped.</returns>
        private bool TriggerSynchronously(bool avoidResetStates, IWorkflowDataContext context)
        {
            // Use Monitor.TryEnter instead of lock to check if the thread can enter immediately
            if (!Monitor.TryEnter(_lock))
            {
                // A firing that finds the lock taken returns at once rather than queueing, so that
                // firing is dropped.
                Logger.LogDebug("{Trigger} is already executing -> Skipping", this);
                return false;
            }
            
            try
            {
                if (!avoidResetStates)
                {
                    ResetChildTasks();
                }

                Logger.LogDebug("{Trigger} is about to execute", this);
                // Blocks the calling thread until the children finish, holding the lock
                // throughout; Wait with the token throws OperationCanceledException if the token
                // is cancelled first.
                ExecuteTriggerAsync(context).Wait(CancellationToken);
                return true;
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        private void ResetChildTasks()
        {
            foreach (IWorkflowTaskBase child in GetAllChildTasks().ToList())
            {
                child.Reset();
            }
        }

        private void HandleTriggerException(Exception ex)
        {
            // Do not stop the whole workflow if an exception occurs here, but rather let the task break without any further progress
            RaiseEvent(WorkflowTaskEventIds.TriggerErrorOccured, trigger: this, exception: ex);

            // The error flags are set and the first child stopped only when at least one child
            // exists; with none, only the event above records the error.
            if (Children.Count > 0)
            {
                WorkflowTaskBase child = Children.First();
                HasError = true;
                LastErrorMessage = ex.Message;
                LastThrownException = ex;

                try
                {
                    // Stops only the first child, synchronously; a failure while stopping is
                    // logged, so the rest of the error handling still completes.
                    child.StopAsync().GetAwaiter().GetResult();
                }
                catch (Exception stopEx)
                {
                    Logger.LogError(stopEx, "Failed to stop child task after trigger error: {ErrorMessage}", stopEx.Message);
                }
            }
        }

        private async Task ExecuteTriggerAsync(IWorkflowDataContext context)
        {
            // The completed event below follows only if ExecuteErrorHandledAsync returns normally.
            RaiseEvent(WorkflowTaskEventIds.TriggerExecutionStarted, trigger: this);
            
            await ExecuteErrorHandledAsync(async () =>
            {
                Logger.LogDebug("Trigger executed (received from '{Trigger}')", this);
                await DoExecuteChildrenTasksAsync(context: context).ConfigureAwait(false);
                return true;
            }, CancellationToken, context).ConfigureAwait(false);
            
            RaiseEvent(WorkflowTaskEventIds.TriggerExecutionCompleted, trigger: this);
        }

        #endregion
    }
}
