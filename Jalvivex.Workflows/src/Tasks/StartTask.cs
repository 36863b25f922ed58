/*
 * Acts as the root task of a workflow: it enables the trigger tasks among its parents, and on each
 * trigger it runs all of its child tasks against a shared data context. SetWorkflow must run
 * first, since it creates the context that StartAsync passes to triggers and that
 * SetGlobalVariableSpace and SetVariableSpace write into. ExecuteAsync applies TriggerStrategy to
 * overlapping runs before handing over to the base execution, which reaches DoAsync. Setup
 * re-links each trigger parent so this task is its only child, and teardown stops parents and then
 * children. Task events reach subscribers through PushEvent until Dispose clears the handler.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Enums;
using Jalvivex.Workflows.Contracts.Events;
using Jalvivex.Workflows.Contracts.Triggers;
using Constants = Jalvivex.Workflows.Contracts.Constants;
using Jalvivex.Workflows.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    ///     Represents a starting workflow task, that is configured to use the function of the provided function resolver.
    ///     A cron expression determines the trigger times.
    /// </summary>
    [WorkflowTaskCategory("Core", IconResourceKey = "Jalvivex.Workflows.Assets.Start.png")]
    [DisplayName("Start Task")]
    [Description("The start task of a workflow")]
    public sealed class StartTask : WorkflowTaskBase, IDisposable
    {
        private string _createdBy;
        private DateTimeOffset _createdOn;
        private string _description;
        /// <summary>
        /// Kept as an int (0 or 1) so Interlocked.CompareExchange can flip it atomically for the
        /// skip strategy.
        /// </summary>
        private int _isExecuting;
        private bool _retainGlobalVariableSpace;
        private WorkflowTriggerStrategy _triggerStrategy;
        /// <summary>
        /// Null until SetWorkflow is called; StartAsync, SetGlobalVariableSpace, SetVariableSpace
        /// and MergeLocalVariableSpace all dereference or pass it.
        /// </summary>
        private IWorkflowDataContext _workflowDataContext;
        private Workflow _workflow;

        /// <summary>
        /// If enabled, the global variable space will be kept and not cleared when the workflow is started/resumed or cloned.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Retain Global Variable Space")]
        [Description("If enabled, the global variable space will be retained.")]
        public bool RetainGlobalVariableSpace
        {
            get => _retainGlobalVariableSpace;
            set => SetField(ref _retainGlobalVariableSpace, value);
        }
        /// <summary>
        ///     The name of the workflow.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Workflow Name")]
        [Description("The name of the workflow.")]
        public new string Name
        {
            // Forwards to the base property, so the value lives in one place while this
            // declaration carries the workflow-name attributes.
            get => base.Name;
            set => base.Name = value;
        }

        /// <summary>
        ///     A description that describes what the workflow actually does.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Workflow Description")]
        [Description("A description that describes what the workflow actually does.")]
        public string Description
        {
            get => _description;
            set => SetField(ref _description, value);
        }

        /// <summary>
        /// Gets or sets the name of the user who created the Start Task
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Created by")]
        [Description("The creators user account")]
        [ReadOnly(true)]
        public string CreatedBy
        {
            get => _createdBy;
            set => SetField(ref _createdBy, value);
        }

        /// <summary>
        /// Gets or sets the date when the Start Task was created.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Created on")]
        [Description("The creation date")]
        [ReadOnly(true)]
        public DateTimeOffset CreatedOn
        {
            get => _createdOn;
            set => SetField(ref _createdOn, value);
        }


        /// <summary>
        ///     Defines how the workflow handles concurrent executions when it is triggered.
        ///     <ul>
        ///         <li>
        ///             <b>Immediate:</b> Always executes without any concurrency check.
        ///         </li>
        ///         <li>
        ///             <b>WaitForCompletion:</b> If an execution is already running, this execution is queued and waits
        ///             until the current run is complete.
        ///         </li>
        ///         <li>
        ///             <b>SkipWhenExecutionIsAlreadyRunning:</b> If an execution is already running, this execution is
        ///             skipped.
        ///         </li>
        ///     </ul>
        /// </summary>
        [Category("4 - State Machine & Threading")]
        [DisplayName("Trigger Execution Strategy")]
        [Description(
            "Determines how the workflow handles concurrent executions:\n" +
            "- Immediate: Always executes without any concurrency check.\n" +
            "- WaitForCompletion: Queues execution and waits for the current run to complete.\n" +
            "- SkipWhenExecutionIsAlreadyRunning: Skips execution if another run is in progress.")]
        public WorkflowTriggerStrategy TriggerStrategy
        {
            get => _triggerStrategy;
            set => SetField(ref _triggerStrategy, value);
        }

        /// <summary>
        /// Initial and maximum count of 1 let a single WaitForCompletion or Default run hold the
        /// lock while later callers await it.
        /// </summary>
        private readonly SemaphoreSlim _executionLock = new(1, 1);

        public StartTask()
        {
            // CreatedBy takes the form "user@DOMAIN" from the current process account, and
            // CreatedOn uses local time with its offset.
            DoNotAutoCancelChildren = true;
            Name = "My Workflow";
            CreatedBy = Environment.UserName + "@" + Environment.UserDomainName;
            CreatedOn = DateTimeOffset.Now;
        }
        public void Dispose()
        {
            // Raised before stopping and before the handler is cleared, so subscribers still
            // receive the disposed event.
            RaiseEvent(Constants.WorkflowTaskEventIds.StartTaskDisposed, null, this);

            try
            {
                // Blocks on the async stop because Dispose is synchronous; any exception from
                // stopping is discarded so Dispose itself does not throw.
                StopAsync().GetAwaiter().GetResult();
            }
            catch
            {
            }

            // Dropping the delegate releases every subscriber, so later PushEvent calls reach no
            // one.
            _onTaskEventRaised = null;
        }

        /// <summary>
        /// Private backing event with explicit public accessors, so only this class (through
        /// PushEvent) can invoke it.
        /// </summary>
        private event EventHandler<WorkflowTaskEventArgs> _onTaskEventRaised;

        public event EventHandler<WorkflowTaskEventArgs> OnTaskEventRaised
        {
            add => _onTaskEventRaised += value;
            remove => _onTaskEventRaised -= value;
        }

        public override async Task StartAsync()
        {
            // The evaluator is optional; when present it is set up before the base start sequence
            // runs.
            Evaluator?.Setup();

            await base.StartAsync();

            Logger.LogInformation("Starting triggers...");

            // Only parents implementing the trigger interface count; other parent tasks are
            // ignored here.
            var triggers = Parents.OfType<IWorkflowTaskTriggerBase>().ToArray();
            if (!triggers.Any())
            {
                // A workflow with no trigger could never fire, so starting fails instead of
                // silently doing nothing.
                throw new InvalidOperationException("No triggers found for the workflow task.");
            }

            foreach (var trigger in triggers)
            {
                // Triggers are enabled one after another, each receiving the same context created
                // by SetWorkflow.
                await trigger.EnableAsync(_workflowDataContext);
            }

            Logger.LogInformation("Task '{task}' has been started", this);
        }

        protected override async Task<bool> DoAsync(IWorkflowDataContext context)
        {
            Logger.LogDebug("[{timestamp}] Execution started...", DateTime.Now.ToString("o"));
            RaiseEvent(Constants.WorkflowTaskEventIds.StartTaskStarted, null, this);

            // Runs before the children so every child sees the bootstrap keys.
            SetBootstrapData(context);
            // Exposes the workflow object to all steps under the global key "__WORKFLOW". A start
            // task nested as a branch body (fluent builder) has no workflow of its own.
            if (_workflow != null)
                SetOutput(GetGlobalVariableSpace(context), "__WORKFLOW", _workflow, true);

            //keep it, fo rnow we are executing everything that we can get, after all the start is the starting point not the endpoint
            var targets = Children.ToArray();
            // Children run sequentially in their current order; each child finishes before the
            // next one starts.
            foreach (var target in targets)
                await target.ExecuteAsync(context);

            Logger.LogDebug("[{timestamp}] Execution finished.", DateTime.Now.ToString("o"));
            RaiseEvent(Constants.WorkflowTaskEventIds.StartTaskStopped, null, this);

            return false;
        }

        public override async Task ExecuteAsync(IWorkflowDataContext context)
        {
            // A value not matched by any case falls through the switch, and nothing is executed
            // for it.
            switch (TriggerStrategy)
            {
                case WorkflowTriggerStrategy.Immediate:
                    await base.ExecuteAsync(context);
                    break;

                case WorkflowTriggerStrategy.WaitForCompletion:
                // Default behaves like WaitForCompletion: overlapping runs wait on the semaphore
                // instead of running in parallel.
                case WorkflowTriggerStrategy.Default:
                    await _executionLock.WaitAsync();
                    try
                    {
                        Logger.LogTrace("Execution started (queued) for task {instanceIdentifier}",
                            InstanceIdentifier);
                        await base.ExecuteAsync(context);
                    }
                    finally
                    {
                        Logger.LogTrace("Lock released for task {instanceIdentifier}", InstanceIdentifier);
                        // Released in finally so a failing run does not leave later callers
                        // waiting forever.
                        _executionLock.Release();
                    }

                    break;

                case WorkflowTriggerStrategy.SkipWhenExecutionIsAlreadyRunning:
                    // Only the caller that swaps 0 to 1 proceeds; for example, if a second trigger
                    // fires while the first run holds 1, it reads 1 back and returns without
                    // running.
                    if (Interlocked.CompareExchange(ref _isExecuting, 1, 0) != 0)
                    {
                        Logger.LogWarning("Workflow is already executing for task {instanceIdentifier} - skipping.",
                            InstanceIdentifier);
                        return;
                    }

                    try
                    {
                        Logger.LogTrace("Execution started for task {instanceIdentifier}", InstanceIdentifier);
                        await base.ExecuteAsync(context);
                    }
                    finally
                    {
                        Logger.LogTrace("Lock released for task {instanceIdentifier}", InstanceIdentifier);
                        // Reset in finally so the next trigger can run even after a failed
                        // execution.
                        Interlocked.Exchange(ref _isExecuting, 0);
                    }

                    break;
            }
        }

        protected override async Task<bool> DoSetupAsync()
        {
            Logger.LogDebug("Setting up triggers...");

            // Propagate logger to parent tasks
            foreach (var parentTask in Parents)
                parentTask.UseLoggerFactory(GetLoggerFactory());

            // Register the parent triggers under this start task and start them. A start task
            // nested as a branch body has a task as parent, which keeps its children.
            var parentTasks = Parents.Where(p => p is IWorkflowTaskTriggerBase).ToArray();

            // Each trigger parent is cleared first, so this task ends up as its only child and
            // earlier links do not cause duplicate runs.
            foreach (var parentTask in parentTasks)
            {
                parentTask.ClearChildrenTasks();
                await parentTask.AddChildAsync(this);
                // The trigger starts only after the child link exists, so a firing always has this
                // task to call.
                await parentTask.StartAsync();
            }

            Logger.LogDebug("Setup completed");
            return true;
        }

        protected override async Task<bool> DoTearDownAsync()
        {
            Logger.LogDebug("Tearing down everything...");

            var parentTasks = Parents.ToArray();
            // Parents stop before children so no trigger can start a new run while the children
            // are being stopped.
            foreach (var parentTask in parentTasks) await parentTask.StopAsync();

            var targets = Children.ToArray();

            // Children are stopped one at a time from a snapshot, so changes to the collection
            // during stopping do not affect the loop.
            foreach (var target in targets) await target.StopAsync();

            Logger.LogDebug("Teardown completed");

            return false;
        }

        /// <summary>
        ///     Sets global workflowDataContext space variables.
        /// </summary>
        /// <param name="globalVariableSpace">The global workflowDataContext space.</param>
        public void SetGlobalVariableSpace(IWorkflowDataContext globalVariableSpace)
        {
            // Stores the passed context as one value under the "_global" key of this task's own
            // context; it is not merged key by key.
            _workflowDataContext.Set(globalVariableSpace, "_global");
        }

        public void SetVariableSpace(IWorkflowDataContext context)
        {
            // A null context is ignored and leaves the stored context unchanged.
            if (context == null) return;

            _workflowDataContext.MergeFrom(context);
        }

        /// <summary>
        /// Invoked synchronously on the caller's thread; a throwing subscriber propagates to
        /// whoever pushed the event.
        /// </summary>
        internal override void PushEvent(
            WorkflowTaskEventArgs eventArgs)
        {
            _onTaskEventRaised?.Invoke(this, eventArgs);
        }

        public void SetWorkflow(Workflow workflow)
        {
            _workflow = workflow;
            // Each call replaces the data context with a new one built from the workflow,
            // discarding values set on the previous context.
            _workflowDataContext = WorkflowDataContext.Create(workflow);
        }

        /// <summary>
        /// These settings are excluded from JSON and hidden from the property grid, so values
        /// assigned to them are not persisted with the workflow.
        /// </summary>
        [Browsable(false)] [JsonIgnore] public bool IgnoreIfDebuggerIsAttached { get; set; }

        [Browsable(false)] [JsonIgnore] public bool BreakOnPreExecution { get; set; }

        [Browsable(false)] [JsonIgnore] public bool BreakOnPostExecution { get; set; }

        [Browsable(false)] [JsonIgnore] public bool UseGlobalVariable { get; set; }

        [Browsable(false)] [JsonIgnore] public bool UseParentVariable { get; set; }

        [Browsable(false)] [JsonIgnore] public bool UseGlobalScopeForInput { get; set; }

        [Browsable(false)] [JsonIgnore] public bool UseGlobalScopeForOutput { get; set; }

        [Browsable(false)] [JsonIgnore] public bool UseParentScopeForInput { get; set; }

        [Browsable(false)] [JsonIgnore] public bool UseParentScopeForOutput { get; set; }

        [Browsable(false)] [JsonIgnore] public string CustomInputVariableName { get; set; }

        [Browsable(false)] [JsonIgnore] public string CustomOutputVariableName { get; set; }

        [Browsable(false)] [JsonIgnore] public int PreActionInterval { get; set; }

        [Browsable(false)] [JsonIgnore] public int PostActionInterval { get; set; }

        [Browsable(false)] [JsonIgnore] public bool IgnoreTaskCompletionHandling { get; set; }

        [Browsable(false)] [JsonIgnore] public bool ContinueOnError { get; set; }

        [Browsable(false)] [JsonIgnore] public bool RetryEnabled { get; set; }

        [Browsable(false)] [JsonIgnore] public int MaxRetries { get; set; }

        [Browsable(false)] [JsonIgnore] public TimeSpan RetryInterval { get; set; }

        private IWorkflowDataContext MergeLocalVariableSpace(
            IWorkflowDataContext data)
        {
            // Works on a clone, so keys merged from the data parameter never alter the stored
            // context.
            var result = _workflowDataContext.Clone();

            result.MergeFrom(data);

            return result;
        }

        #region Private Methods

        private void SetBootstrapData(IWorkflowDataContext context)
        {
            // Each key is written only if absent, so values already placed in the context by a
            // caller take precedence.
            if (!context.Has("_ENV"))
                context["_ENV"] = "JALVIVEX";

            if (!context.Has("_VERSION"))
                context["_VERSION"] = GetType().Assembly.GetName().Version;

            if (!context.Has("_DLLDIR"))
                context["_DLLDIR"] = GetType().Assembly.GetLocation();

            if (!context.Has("_BASEDIR"))
                context["_BASEDIR"] = AppContext.BaseDirectory;

            if (!context.Has("_TARGETFRAMEWORK"))
                context["_TARGETFRAMEWORK"] = AppContext.TargetFrameworkName;
        }

        #endregion
    }
}
