/*
 * Base of every task and trigger. It carries the task's identity, its links to parent and child
 * tasks, the variable scope settings, pre/post intervals, retries, ContinueOnError and the error
 * and completion state. ExecuteAsync runs the subclass's DoAsync inside the error handling and,
 * when DoAsync returns true, the children one after another; when it returns false the children
 * are marked cancelled unless DoNotAutoCancelChildren is set. StartAsync calls DoSetupAsync once
 * per start for the task and its children, StopAsync calls DoTearDownAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Constants;
using Jalvivex.Workflows.Contracts.Enums;
using Jalvivex.Workflows.Contracts.Events;
using Jalvivex.Workflows.Contracts.Services;
using Jalvivex.Workflows.Contracts.Tasks;
using Jalvivex.Workflows.Contracts.Triggers;
using Jalvivex.Workflows.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

namespace Jalvivex.Workflows.Tasks
{
    public abstract class WorkflowTaskBase : Contracts.Extensions.ObservableObject, IWorkflowTaskBase
    {
        private string _name;
        private Guid _identifier = Guid.NewGuid();
        private bool _useGlobalVariable;
        private bool _useParentVariable;
        private bool _useGlobalScopeForInput;
        private bool _useGlobalScopeForOutput;
        private bool _useParentScopeForInput;
        private bool _useParentScopeForOutput;
        private string _customInputVariableName;
        private string _customOutputVariableName;
        private int _preActionInterval;
        private int _postActionInterval;
        private bool _ignoreTaskCompletionHandling;
        private bool _continueOnError;
        private bool _retryEnabled;
        private int _maxRetries = 3;
        private TimeSpan _retryInterval = TimeSpan.FromSeconds(1);
        private bool _ignoreIfDebuggerIsAttached;
        private bool _breakOnPreExecution;
        private bool _breakOnPostExecution;
        private bool _isRunning;
        private bool _hasCompleted;
        private bool _hasCancelled;
        private bool _hasError;
        private string _lastErrorMessage;
        private WorkflowTaskStatus _status;
        private bool _isStarted;
        private ILoggerFactory _loggerFactory = NullLoggerFactory.Instance;
        private CancellationTokenSource _cancellationTokenSource = new();
        private IWorkflowDataContext _currentContext;
        private IWorkflowDataContext _lastContext;
        private readonly ConcurrentDictionary<Guid, Task> _pendingTasks = new();
        private int _executions;

        protected WorkflowTaskBase()
        {
            Logger = _loggerFactory.CreateLogger(GetType());
        }

        #region Properties

        [JsonIgnore] [Browsable(false)] public Guid InstanceIdentifier { get; } = Guid.NewGuid();

        [Browsable(false)]
        [JsonProperty]
        public Guid Identifier
        {
            get => _identifier;
            private set => SetField(ref _identifier, value);
        }

        [Category("1 - General")]
        [DisplayName("Name")]
        [Description("The name of the task.")]
        public virtual string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        [Category("2 - Data")]
        [DisplayName("Use Global Variable")]
        public virtual bool UseGlobalVariable
        {
            get => _useGlobalVariable;
            set => SetField(ref _useGlobalVariable, value);
        }

        [Category("2 - Data")]
        [DisplayName("Use Parent Variable")]
        public virtual bool UseParentVariable
        {
            get => _useParentVariable;
            set => SetField(ref _useParentVariable, value);
        }

        [Category("2 - Data")]
        [DisplayName("Use Global Scope For Input")]
        public virtual bool UseGlobalScopeForInput
        {
            get => _useGlobalScopeForInput;
            set => SetField(ref _useGlobalScopeForInput, value);
        }

        [Category("2 - Data")]
        [DisplayName("Use Global Scope For Output")]
        public virtual bool UseGlobalScopeForOutput
        {
            get => _useGlobalScopeForOutput;
            set => SetField(ref _useGlobalScopeForOutput, value);
        }

        [Category("2 - Data")]
        [DisplayName("Use Parent Scope For Input")]
        public virtual bool UseParentScopeForInput
        {
            get => _useParentScopeForInput;
            set => SetField(ref _useParentScopeForInput, value);
        }

        [Category("2 - Data")]
        [DisplayName("Use Parent Scope For Output")]
        public virtual bool UseParentScopeForOutput
        {
            get => _useParentScopeForOutput;
            set => SetField(ref _useParentScopeForOutput, value);
        }

        [Category("2 - Data")]
        [DisplayName("Input Variable Name")]
        [Description("The variable the task reads its input from.")]
        public virtual string CustomInputVariableName
        {
            get => _customInputVariableName;
            set => SetField(ref _customInputVariableName, value);
        }

        [Category("2 - Data")]
        [DisplayName("Output Variable Name")]
        [Description("The variable the task writes its output to.")]
        public virtual string CustomOutputVariableName
        {
            get => _customOutputVariableName;
            set => SetField(ref _customOutputVariableName, value);
        }

        [Category("3 - Timing")]
        [DisplayName("Pre Action Interval (ms)")]
        public virtual int PreActionInterval
        {
            get => _preActionInterval;
            set => SetField(ref _preActionInterval, value);
        }

        [Category("3 - Timing")]
        [DisplayName("Post Action Interval (ms)")]
        public virtual int PostActionInterval
        {
            get => _postActionInterval;
            set => SetField(ref _postActionInterval, value);
        }

        [Category("4 - State Machine & Threading")]
        [DisplayName("Ignore Task Completion Handling")]
        [Description("If enabled, the task counts as complete when the workflow checks for completion.")]
        public virtual bool IgnoreTaskCompletionHandling
        {
            get => _ignoreTaskCompletionHandling;
            set => SetField(ref _ignoreTaskCompletionHandling, value);
        }

        [Category("5 - Error Handling")]
        [DisplayName("Continue On Error")]
        public virtual bool ContinueOnError
        {
            get => _continueOnError;
            set => SetField(ref _continueOnError, value);
        }

        [Category("5 - Error Handling")]
        [DisplayName("Retry Enabled")]
        public virtual bool RetryEnabled
        {
            get => _retryEnabled;
            set => SetField(ref _retryEnabled, value);
        }

        [Category("5 - Error Handling")]
        [DisplayName("Max Retries")]
        public virtual int MaxRetries
        {
            get => _maxRetries;
            set => SetField(ref _maxRetries, value);
        }

        [Category("5 - Error Handling")]
        [DisplayName("Retry Interval")]
        public virtual TimeSpan RetryInterval
        {
            get => _retryInterval;
            set => SetField(ref _retryInterval, value);
        }

        [Category("6 - Debugging")]
        [DisplayName("Ignore If Debugger Is Attached")]
        public virtual bool IgnoreIfDebuggerIsAttached
        {
            get => _ignoreIfDebuggerIsAttached;
            set => SetField(ref _ignoreIfDebuggerIsAttached, value);
        }

        [Category("6 - Debugging")]
        [DisplayName("Break On Pre Execution")]
        public virtual bool BreakOnPreExecution
        {
            get => _breakOnPreExecution;
            set => SetField(ref _breakOnPreExecution, value);
        }

        [Category("6 - Debugging")]
        [DisplayName("Break On Post Execution")]
        public virtual bool BreakOnPostExecution
        {
            get => _breakOnPostExecution;
            set => SetField(ref _breakOnPostExecution, value);
        }

        [Browsable(false)]
        [JsonIgnore]
        public bool IsRunning
        {
            get => _isRunning;
            set => SetField(ref _isRunning, value);
        }

        [Browsable(false)]
        [JsonIgnore]
        public bool HasCompleted
        {
            get => _hasCompleted;
            private set => SetField(ref _hasCompleted, value);
        }

        [Browsable(false)]
        [JsonIgnore]
        public bool HasCancelled
        {
            get => _hasCancelled;
            private set => SetField(ref _hasCancelled, value);
        }

        [Browsable(false)]
        [JsonIgnore]
        public bool HasError
        {
            get => _hasError;
            set => SetField(ref _hasError, value);
        }

        [Browsable(false)]
        [JsonIgnore]
        public string LastErrorMessage
        {
            get => _lastErrorMessage;
            set => SetField(ref _lastErrorMessage, value);
        }

        [Browsable(false)] [JsonIgnore] public Exception LastThrownException { get; set; }

        [Browsable(false)] [JsonIgnore] public bool StopSignalReceived { get; private set; }

        [Browsable(false)] [JsonIgnore] public long ElapsedTicks { get; private set; }

        [Browsable(false)]
        [JsonIgnore]
        public WorkflowTaskStatus Status
        {
            get => _status;
            private set
            {
                if (SetField(ref _status, value))
                    OnStateHasChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// When set, children are not marked as cancelled after DoAsync returned false.
        /// </summary>
        [Browsable(false)] [JsonIgnore] public bool DoNotAutoCancelChildren { get; set; }

        [Browsable(false)] public List<WorkflowTaskBase> Children { get; set; } = new();

        [Browsable(false)] public List<IWorkflowTaskBase> Parents { get; set; } = new();

        [Browsable(false)] [JsonIgnore] public IEvaluator Evaluator { get; set; } = ExpressionEvaluator.Default;

        [Browsable(false)] [JsonIgnore] protected ILogger Logger { get; private set; }

        [Browsable(false)] [JsonIgnore] protected CancellationToken CancellationToken => _cancellationTokenSource.Token;

        public event EventHandler OnStateHasChanged;

        #endregion

        #region Lifecycle

        protected abstract Task<bool> DoAsync(IWorkflowDataContext context);

        protected virtual Task<bool> DoSetupAsync() => Task.FromResult(true);

        protected virtual Task<bool> DoTearDownAsync() => Task.FromResult(true);

        public virtual Task StartAsync() => StartTreeAsync();

        /// <summary>
        /// Sets up this task and the tasks below it. Children are set up through this method, not
        /// StartAsync, so a start task nested as a branch body does not look for triggers.
        /// </summary>
        private async Task StartTreeAsync()
        {
            if (_isStarted) return;
            _isStarted = true;
            StopSignalReceived = false;
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                RaiseEvent(WorkflowTaskEventIds.SetupStarted, task: this);
                await DoSetupAsync();
                RaiseEvent(WorkflowTaskEventIds.SetupStopped, task: this);
                RaiseEvent(WorkflowTaskEventIds.TaskStarted, task: this);
            }
            catch (Exception ex)
            {
                RaiseEvent(WorkflowTaskEventIds.TaskStartErrorOccured, task: this, exception: ex);
                throw;
            }

            if (this is IWorkflowTaskTriggerBase) return;
            foreach (var child in Children.Where(c => c != null).ToArray())
                await child.StartTreeAsync();
        }

        public virtual async Task StopAsync()
        {
            if (StopSignalReceived) return;
            StopSignalReceived = true;
            _isStarted = false;
            _cancellationTokenSource.Cancel();

            try
            {
                RaiseEvent(WorkflowTaskEventIds.TeardownStarted, task: this);
                await DoTearDownAsync();
                RaiseEvent(WorkflowTaskEventIds.TeardownStopped, task: this);
            }
            catch (Exception ex)
            {
                RaiseEvent(WorkflowTaskEventIds.TaskStopErrorOccured, task: this, exception: ex);
                Logger.LogError(ex, "[{Task}] Stopping failed: {Message}", this, ex.Message);
            }
            finally
            {
                IsRunning = false;
            }

            RaiseEvent(WorkflowTaskEventIds.TaskStopped, task: this);

            // A trigger does not stop the workflow below it; the start task stops its triggers.
            if (this is IWorkflowTaskTriggerBase) return;
            foreach (var child in Children.Where(c => c != null).ToArray())
                await child.StopAsync();
        }

        public virtual async Task ExecuteAsync(IWorkflowDataContext context)
        {
            // Counted until the children are done too, so no completion check falls in between.
            Interlocked.Increment(ref _executions);
            try
            {
                await ExecuteThisAndChildrenAsync(context);
            }
            finally
            {
                Interlocked.Decrement(ref _executions);
            }
        }

        private async Task ExecuteThisAndChildrenAsync(IWorkflowDataContext context)
        {
            if (IgnoreIfDebuggerIsAttached && Debugger.IsAttached)
            {
                Logger.LogDebug("[{Task}] Skipped, a debugger is attached", this);
                await DoExecuteChildrenTasksAsync(context);
                return;
            }

            _currentContext = context;
            _lastContext = context;
            HasCompleted = false;
            HasCancelled = false;
            HasError = false;
            LastErrorMessage = null;
            LastThrownException = null;
            IsRunning = true;
            Status = WorkflowTaskStatus.Running;
            var stopwatch = Stopwatch.StartNew();
            RaiseEvent(WorkflowTaskEventIds.ExecutionStarted, task: this);

            bool proceed;
            try
            {
                if (PreActionInterval > 0)
                    await Task.Delay(PreActionInterval, CancellationToken);
                BreakIfRequested(BreakOnPreExecution);

                proceed = await ExecuteErrorHandledAsync(() => DoAsync(context), CancellationToken, context);

                BreakIfRequested(BreakOnPostExecution);
                if (PostActionInterval > 0)
                    await Task.Delay(PostActionInterval, CancellationToken);
            }
            catch (OperationCanceledException)
            {
                IsRunning = false;
                MarkAsCancelled();
                RaiseEvent(WorkflowTaskEventIds.ExecutionCancelled, task: this);
                throw;
            }
            catch (Exception) when (HasError)
            {
                // A failure that is not continued ends this task and the tasks below it, so a
                // scope that catches it can still see the run complete.
                HasCompleted = true;
                Status = WorkflowTaskStatus.CompletedWithError;
                CancelChildrenOf(this);
                throw;
            }
            finally
            {
                stopwatch.Stop();
                ElapsedTicks = stopwatch.ElapsedTicks;
                IsRunning = false;
            }

            HasCompleted = true;
            Status = HasError ? WorkflowTaskStatus.CompletedWithError : WorkflowTaskStatus.Completed;
            RaiseEvent(WorkflowTaskEventIds.ExecutionTimeElapsed, TimeSpan.FromTicks(stopwatch.Elapsed.Ticks).ToString(), this);
            RaiseEvent(WorkflowTaskEventIds.ExecutionStopped, task: this);

            if (proceed)
            {
                await DoExecuteChildrenTasksAsync(context);
            }
            else if (!DoNotAutoCancelChildren)
            {
                CancelChildrenOf(this);
            }
        }

        /// <summary>
        /// Runs the action with this task's retry and ContinueOnError settings. A failure that is
        /// not retried any more flags the error in the data context; with ContinueOnError the run
        /// goes on with the children, otherwise the exception is rethrown.
        /// </summary>
        protected async Task<bool> ExecuteErrorHandledAsync(Func<Task<bool>> action, CancellationToken cancellationToken,
            IWorkflowDataContext context)
        {
            var attempt = 0;
            while (true)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return await action();
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    if (RetryEnabled && attempt < MaxRetries && !StopSignalReceived)
                    {
                        attempt++;
                        Logger.LogWarning(ex, "[{Task}] Attempt {Attempt} of {MaxRetries} failed: {Message}", this, attempt, MaxRetries, ex.Message);
                        await Task.Delay(RetryInterval, cancellationToken);
                        continue;
                    }

                    HasError = true;
                    LastErrorMessage = ex.Message;
                    LastThrownException = ex;
                    SetErrorStateInContext(context, ex);
                    RaiseEvent(WorkflowTaskEventIds.ExecutionErrorOccured, ex.Message, this, exception: ex);

                    if (ContinueOnError)
                    {
                        Logger.LogWarning(ex, "[{Task}] Failed, continuing: {Message}", this, ex.Message);
                        return true;
                    }

                    Status = WorkflowTaskStatus.Error;
                    Logger.LogError(ex, "[{Task}] Failed: {Message}", this, ex.Message);
                    throw;
                }
            }
        }

        protected async Task DoExecuteChildrenTasksAsync(IWorkflowDataContext context, bool registerAsPendingTask = true,
            bool markCancelledChildsAsSkipped = true)
        {
            foreach (var child in Children.ToArray())
            {
                if (StopSignalReceived || CancellationToken.IsCancellationRequested) break;
                await DoExecuteChildTask(context, child, registerAsPendingTask, markCancelledChildsAsSkipped);
            }
        }

        protected async Task DoExecuteChildTask(IWorkflowDataContext context, WorkflowTaskBase child,
            bool registerAsPendingTask = true, bool markCancelledChildsAsSkipped = true)
        {
            if (child == null) return;
            if (markCancelledChildsAsSkipped && child.HasCancelled)
            {
                Logger.LogDebug("[{Task}] Skipping cancelled task {Child}", this, child);
                return;
            }

            if (child._loggerFactory != _loggerFactory)
                child.UseLoggerFactory(_loggerFactory);

            var execution = child.ExecuteAsync(context);
            if (!registerAsPendingTask)
            {
                await execution;
                return;
            }

            var key = Guid.NewGuid();
            _pendingTasks[key] = execution;
            try
            {
                await execution;
            }
            finally
            {
                _pendingTasks.TryRemove(key, out _);
            }
        }

        public void MarkAsCancelled()
        {
            HasCancelled = true;
            IsRunning = false;
            Status = WorkflowTaskStatus.Cancelled;
            RaiseEvent(WorkflowTaskEventIds.TaskMarkedAsCancelled, task: this);
        }

        /// <summary>
        /// Marks every task below the given one as cancelled.
        /// </summary>
        protected void CancelChildrenOf(IWorkflowTaskBase task)
        {
            foreach (var child in task.GetAllChildTasks().ToArray())
                child.MarkAsCancelled();
        }

        public virtual void Reset()
        {
            HasCompleted = false;
            HasCancelled = false;
            HasError = false;
            LastErrorMessage = null;
            LastThrownException = null;
            IsRunning = false;
            ElapsedTicks = 0;
            Status = WorkflowTaskStatus.Idle;
        }

        public bool CheckFullCompletion()
        {
            if (!_pendingTasks.IsEmpty || _executions > 0) return false;
            if (!IgnoreTaskCompletionHandling && !HasCompleted && !HasCancelled) return false;
            // A child still idle once this task is done is a branch it chose not to run.
            return Children.Where(c => c != null).All(c => c.CheckFullCompletion() || c.Status == WorkflowTaskStatus.Idle);
        }

        #endregion

        #region Links

        public IEnumerable<IWorkflowTaskBase> GetChildTasks() => Children.Where(c => c != null).ToArray();

        public IEnumerable<IWorkflowTaskBase> GetAllChildTasks()
        {
            var result = new List<IWorkflowTaskBase>();
            var seen = new HashSet<IWorkflowTaskBase> { this };
            var pending = new Stack<IWorkflowTaskBase>(GetChildTasks().Reverse());
            while (pending.Count > 0)
            {
                var task = pending.Pop();
                if (!seen.Add(task)) continue;
                result.Add(task);
                foreach (var child in task.GetChildTasks().Reverse())
                    pending.Push(child);
            }

            return result;
        }

        public IEnumerable<IWorkflowTaskBase> GetAllParentTasks()
        {
            var result = new List<IWorkflowTaskBase>();
            var seen = new HashSet<IWorkflowTaskBase> { this };
            var pending = new Queue<IWorkflowTaskBase>(Parents);
            while (pending.Count > 0)
            {
                var task = pending.Dequeue();
                if (task == null || !seen.Add(task)) continue;
                result.Add(task);
                if (task is WorkflowTaskBase parent)
                    foreach (var next in parent.Parents)
                        pending.Enqueue(next);
            }

            return result;
        }

        public void ClearChildrenTasks() => Children.Clear();

        public void ClearParentTasks() => Parents.Clear();

        public Task<IWorkflowTaskBase> AddChildAsync(IWorkflowTaskBase task)
        {
            if (task is not WorkflowTaskBase child)
                throw new ArgumentException($"Only tasks derived from {nameof(WorkflowTaskBase)} can be added.", nameof(task));

            if (!Children.Contains(child)) Children.Add(child);
            if (!child.Parents.Contains(this)) child.Parents.Add(this);
            child.UseLoggerFactory(_loggerFactory);
            RaiseEvent(WorkflowTaskEventIds.TaskChildAdded, child.Name, child);
            return Task.FromResult<IWorkflowTaskBase>(child);
        }

        public Task<IWorkflowTaskBase> RemoveChildAsync(IWorkflowTaskBase task)
        {
            if (task is WorkflowTaskBase child)
            {
                Children.Remove(child);
                child.Parents.Remove(this);
                RaiseEvent(WorkflowTaskEventIds.TaskChildRemoved, child.Name, child);
            }

            return Task.FromResult(task);
        }

        public Task<IWorkflowTaskBase> AddParentAsync(IWorkflowTaskBase task)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));

            if (!Parents.Contains(task)) Parents.Add(task);
            if (task is WorkflowTaskBase parent && !parent.Children.Contains(this)) parent.Children.Add(this);
            task.UseLoggerFactory(_loggerFactory);
            RaiseEvent(WorkflowTaskEventIds.TaskParentAdded, task.Name, task);
            return Task.FromResult(task);
        }

        public Task<IWorkflowTaskBase> RemoveParentAsync(IWorkflowTaskBase task)
        {
            if (task != null && Parents.Remove(task))
            {
                (task as WorkflowTaskBase)?.Children.Remove(this);
                RaiseEvent(WorkflowTaskEventIds.TaskParentRemoved, task.Name, task);
            }

            return Task.FromResult(task);
        }

        #endregion

        #region Logging and events

        public void UseLoggerFactory(ILoggerFactory loggerFactory)
        {
            loggerFactory ??= NullLoggerFactory.Instance;
            if (ReferenceEquals(_loggerFactory, loggerFactory) && Logger != null) return;
            _loggerFactory = loggerFactory;
            Logger = loggerFactory.CreateLogger(GetType());

            if (this is IWorkflowTaskTriggerBase) return;
            foreach (var child in Children.Where(c => c != null).ToArray())
                child.UseLoggerFactory(loggerFactory);
        }

        protected ILoggerFactory GetLoggerFactory() => _loggerFactory;

        protected void RaiseEvent(Guid eventId, string description = null, IWorkflowTaskBase task = null,
            IWorkflowTaskTriggerBase trigger = null, Exception exception = null)
        {
            PushEvent(new WorkflowTaskEventArgs
            {
                EventId = eventId,
                Description = description,
                Task = task ?? trigger as IWorkflowTaskBase ?? this,
                Exception = exception,
                Tag = trigger
            });
        }

        /// <summary>
        /// Hands an event on towards the start task, which raises it to its listeners.
        /// </summary>
        internal virtual void PushEvent(WorkflowTaskEventArgs eventArgs)
        {
            foreach (var parent in Parents.OfType<WorkflowTaskBase>().ToArray())
                parent.PushEvent(eventArgs);
        }

        private void BreakIfRequested(bool requested)
        {
            if (!requested || !Debugger.IsAttached) return;
            RaiseEvent(WorkflowTaskEventIds.DebuggerBreakpointHit, task: this);
            Debugger.Break();
        }

        #endregion

        #region Data access

        public IWorkflowDataContext GetDataSnapShot() => _lastContext?.Clone() ?? new WorkflowDataContext(new Workflow());

        protected ScopedDataAccessor For(IWorkflowDataContext context) => context.For(this);

        protected T GetInput<T>(IWorkflowDataContext context, string name = null) => For(context).GetInput<T>(name);

        protected object GetInput(IWorkflowDataContext context, string name = null) => For(context).GetInput(name);

        protected T GetInputByTypeOnly<T>(IWorkflowDataContext context) => For(context).GetInputByTypeOnly<T>();

        protected object GetPreviousTaskOutput(IWorkflowDataContext context) => For(context).GetPreviousTaskOutput();

        protected void SetOutput<T>(IWorkflowDataContext context, T value, bool setCustomVariable) =>
            For(context).SetOutput(value, setCustomVariable);

        protected void SetOutput(IWorkflowDataContext context, object value, bool setCustomVariable = true,
            bool appendAsArrayIfNotExists = false)
        {
            var accessor = For(context);
            if (appendAsArrayIfNotExists && accessor.GetCustomOutputVariable() is System.Collections.IList { IsFixedSize: false } list
                && !ReferenceEquals(list, value))
            {
                // An existing list in the output variable collects the values instead of being replaced.
                list.Add(value);
                accessor.SetOutput(value, false);
                return;
            }

            accessor.SetOutput(value, setCustomVariable);
        }

        protected void SetOutput(IWorkflowDataContext context, string name, object value, bool useCustomVariableName = true) =>
            For(context).SetOutput(name, value, useCustomVariableName);

        protected void SetCustomOutputVariable(IWorkflowDataContext context, object value) =>
            For(context).SetCustomOutputVariable(value);

        protected void SetErrorStateInContext(IWorkflowDataContext context, Exception exception)
        {
            if (context != null) For(context).SetErrorState(exception, Name);
        }

        protected bool IsContextErrorFlagged(IWorkflowDataContext context) => context.IsErrorFlagged();

        protected IWorkflowDataContext GetGlobalVariableSpace(IWorkflowDataContext context) => For(context).GetGlobalVariableSpace();

        protected IWorkflowDataContext GetParentVariableSpace(IWorkflowDataContext context) => For(context).GetParentVariableSpace();

        protected Workflow GetWorkflow(IWorkflowDataContext context) => context?.Workflow as Workflow;

        protected Guid GetWorkflowId(IWorkflowDataContext context) => context?.Workflow?.Id ?? Guid.Empty;

        /// <summary>
        /// Evaluates a setting against the data context of the current run; see
        /// <see cref="Resolve(string, IWorkflowDataContext, bool, bool)" />.
        /// </summary>
        protected object Resolve(string expression, bool mergeGlobalScope = true, bool isVerbatimString = true) =>
            Resolve(expression, _currentContext, mergeGlobalScope, isVerbatimString);

        /// <summary>Evaluates a setting to text.</summary>
        protected string Resolve(string expression, bool mergeGlobalScope) => Resolve<string>(expression, mergeGlobalScope);

        protected T Resolve<T>(string expression, bool mergeGlobalScope = true, bool isVerbatimString = true) =>
            Resolve<T>(expression, _currentContext, mergeGlobalScope, isVerbatimString);

        protected T Resolve<T>(string expression, IWorkflowDataContext context, bool mergeGlobalScope = true,
            bool isVerbatimString = true) =>
            ExpressionEvaluator.ConvertTo<T>(Resolve(expression, context, mergeGlobalScope, isVerbatimString));

        /// <summary>
        /// Evaluates a setting: "=expr" is a C# expression over the variables in scope, "==text" is
        /// the literal "=text", anything else is plain text. With mergeGlobalScope the global
        /// variables are visible beside the local ones, local names winning.
        /// </summary>
        protected object Resolve(string expression, IWorkflowDataContext context, bool mergeGlobalScope = true,
            bool isVerbatimString = true)
        {
            if (string.IsNullOrWhiteSpace(expression)) return null;
            if (context == null || Evaluator == null)
                return ExpressionMarker.IsExpression(expression) ? null : ExpressionMarker.IsEscapedLiteral(expression) ? expression[1..] : expression;

            var scope = context;
            if (mergeGlobalScope && context.TryGet<IWorkflowDataContext>(WorkflowDataContextKeys.GlobalVariable) is { } global
                && !ReferenceEquals(global, context))
            {
                scope = global.Clone();
                scope.MergeFrom(context);
            }

            return Evaluator.Evaluate(expression, scope, isVerbatimString, CancellationToken);
        }

        #endregion

        public override string ToString() => $"{Name} <{Status}>";
    }
}
