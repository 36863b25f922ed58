using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Enums;
using Jalvivex.Workflows.Contracts.Tasks;
using Jalvivex.Workflows.Contracts.Triggers;
using Jalvivex.Workflows.Services;
using Jalvivex.Workflows.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace Jalvivex.Workflows
{
    public sealed class Workflow : Contracts.Extensions.ObservableObject, IWorkflow, IDisposable
    {
        public const string GlobalVariableKey = "_global";
        public const string ParentScopeVariableKey = "_parent";

        private Guid _id = Guid.NewGuid();
        private IWorkflowDataContext _globalVariableSpace;
        private bool _hasStarted;
        private int _isRunning;
        private ILoggerFactory _loggerFactory = new NullLoggerFactory();
        private ILogger<Workflow> _logger;

        private IList<string> _tags = new List<string>();

        private IWorkflowTaskBase _task;
        private int _version = 1;
        public bool StopSignalReceived { get; private set; }
        private CancellationTokenSource CancellationTokenSource { get; set; } = new CancellationTokenSource();
        private CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Gets the instance ID of the current task. This is unique for each instance of a task which allows it to be cloned, serialized, resumed and differentiated during runtime.
        /// </summary>
        [JsonIgnore]
        public Guid InstanceId { get; } = Guid.NewGuid();

        public Workflow()
        {
            _globalVariableSpace = WorkflowDataContext.Create(this);
            SetStartTask();
            UseLoggerFactory(NullLoggerFactory.Instance);
        }

        public Workflow(ILoggerFactory loggerFactory)
        {
            _version = 2;
            _globalVariableSpace = WorkflowDataContext.Create(this);
            SetStartTask();
            UseLoggerFactory(loggerFactory);
        }

        public Guid Id
        {
            get => _id;
            set => SetField(ref _id, value);
        }

        [JsonProperty]
        public int Version
        {
            get => _version;
            private set => SetField(ref _version, value);
        }

        /// <summary>
        /// Upgrades the workflow to the latest version, based on the version info in the workflow file.
        /// </summary>
        public void UpgradeToLatestVersion()
        {
            WorkflowVersionMigration.Upgrade(this, _logger);
        }

        internal void ApplyVersionUpgrade(int newVersion)
        {
            _version = newVersion;
        }

        /// <summary>
        /// Represents the workflow name, delegating it to the internal task.
        /// </summary>
        public string Name
        {
            get => Task?.Name;
            set
            {
                if (Task != null)
                {
                    Task.Name = value;
                }
            }
        }

        /// <summary>
        /// The tags of the workflow.
        /// </summary>
        public IList<string> Tags
        {
            get => _tags;
            set => SetField(ref _tags, value);
        }

        /// <summary>
        /// The task to run when the workflow is started.
        /// </summary>
        public IWorkflowTaskBase Task
        {
            get => _task;
            set => SetField(ref _task, value);
        }


        /// <summary>
        /// Checks if the workflow has already been started.
        /// </summary>
        [Browsable(false)]
        public bool HasStarted
        {
            get => _hasStarted;
            private set => SetField(ref _hasStarted, value);
        }

        /// <summary>
        /// Indicator on whether the workflow task is currently running.
        /// </summary>
        [Browsable(false)]
        public bool IsRunning
        {
            get => CheckIfWorkflowIsStillRunning();
        }


        public void UseLoggerFactory(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
            _logger = _loggerFactory.CreateLogger<Workflow>();
            Task.UseLoggerFactory(loggerFactory);
        }

        /// <summary>
        /// Stops this workflow instance.
        /// It is recommended to use the <see cref="StopAsync"/> instead.
        /// </summary>
        public void Dispose()
        {
            StopAsync();
        }

        /// <summary>
        /// This method is obsolete.
        /// It is recommended to use the <see cref="StartAsync"/> instead.
        /// </summary>
        [Obsolete("Not in use anymore. Use StartAsync instead.")]
        public async Task ExecuteAsync()
        {
            await Task.ExecuteAsync(_globalVariableSpace);
        }

        /// <summary>
        /// Runs a check if the workflow has completed.
        /// </summary>
        public bool CheckHasCompleted()
        {
            return Task.CheckFullCompletion();
        }

        /// <summary>
        /// Sets the trigger execution strategy for all starting points.
        /// This does not effect existing triggers and has to be set before any trigger fires.
        /// </summary>
        /// <param name="workflowTriggerStrategy">The workflow trigger execution strategy.</param>
        public void SetTriggerStrategy(WorkflowTriggerStrategy workflowTriggerStrategy)
        {
            ((StartTask)Task).TriggerStrategy = workflowTriggerStrategy;
        }

        /// <summary>
        /// Gets the trigger execution strategy.
        /// </summary>
        public WorkflowTriggerStrategy GetTriggerStrategy()
        {
            return ((StartTask)Task).TriggerStrategy;
        }

        /// <summary>
        /// Starts the workflow task.
        /// </summary>
        /// <param name="context">The data context to present to the tasks.</param>
        /// <param name="overrideDefaultGlobalVariableSpace">States that the context provided holds a global variable space, which should be used instead of the default one.</param>
        public async Task<IWorkflowDataContext> StartAsync(IWorkflowDataContext context = null,
            bool overrideDefaultGlobalVariableSpace = false)
        {
            StopSignalReceived = false;

            if (Interlocked.CompareExchange(ref _isRunning, 1, 0) != 0)
            {
                throw new InvalidOperationException($"Workflow '{this}' is already running");
            }

            try
            {
                RenewCancellationToken();
                return await StartInternally(context, overrideDefaultGlobalVariableSpace);
            }
            catch (OperationCanceledException)
            {
                // catch silently
                await StopAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "An error occurred while starting the workflow.");
                throw new InvalidOperationException($"Workflow '{this}' could not be started: {ex.Message}", ex);
            }
            finally
            {
                Interlocked.Exchange(ref _isRunning, 0);
                HasStarted = false;
            }

            return null;
        }

        /// <summary>
        /// Stops the workflow, cancels any on-going tasks and discards any added triggers.
        /// </summary>
        public async Task StopAsync()
        {
            if (StopSignalReceived)
                return;

            StopSignalReceived = true;
            _logger.LogInformation("Stopping workflow '{workflow}'...", this);
            await Task.StopAsync();
            _logger.LogInformation("Workflow '{workflow}' stopped.", this);
            HasStarted = false;
        }

        /// <summary>
        /// Associates the specified task to this workflow.
        /// </summary>
        public async Task<IWorkflowTaskBase> AddTaskAsync(IWorkflowTaskBase task)
        {
            return await Task.AddChildAsync(task);
        }

        /// <summary>
        /// Removes the task from the current workflow.
        /// </summary>
        public async Task<IWorkflowTaskBase> RemoveTaskAsync(IWorkflowTaskBase task)
        {
            return await Task.RemoveChildAsync(task);
        }

        /// <summary>
        /// Associates the trigger to a starting point in this workflow.
        /// </summary>
        public async Task<IWorkflowTaskTriggerBase> AddTriggerAsync(IWorkflowTaskTriggerBase trigger)
        {
            return (IWorkflowTaskTriggerBase)await Task.AddParentAsync((IWorkflowTaskBase)trigger);
        }

        /// <summary>
        /// Removes the trigger from this workflow.
        /// </summary>
        public async Task<IWorkflowTaskTriggerBase> RemoveTriggerAsync(IWorkflowTaskTriggerBase trigger)
        {
            return (IWorkflowTaskTriggerBase)await Task.RemoveParentAsync((IWorkflowTaskBase)trigger);
        }

        /// <summary>
        /// Pauses the workflow execution and returns the state as a json string, which
        /// can later be restored.
        /// 
        /// Warning: The workflow can only be resumed after it got paused.
        /// Pausing is depending on the tasks and is (in some cases) only possible after the tasks has completed.
        /// </summary>
        public async Task<string> PauseAsync()
        {
            _logger.LogInformation("Pausing workflow '{workflow}'...", this);
            var json = Save(true);
            await StopAsync();

            return json;
        }

        /// <summary>
        /// Resumes a paused workflow.
        /// </summary>
        /// <param name="json">The state as a json string, retrieved by the call to <see cref="PauseAsync"/> or <see cref="Save"/>.</param>
        [Experimental("Not fully implemented yet.")]
        [Obsolete("Not fully implemented yet.")]
        public async Task ResumeAsync(string json)
        {
            _logger.LogInformation("Resuming workflow '{workflow}'...", this);
            if (HasStarted)
            {
                await StopAsync();
            }

            var settings = GetJsonSerializerSettings(new WorkflowJsonSerializationBinder(GetResolvedTaskTypes()));
            var container = JsonConvert.DeserializeObject<WorkflowPersistenceContainer>(json, settings);
            if (container.IsSnapshot)
            {
                Task = container.Workflow.Task;
                Task.UseLoggerFactory(_loggerFactory);

                var tasks = Task.GetAllChildTasks().ToList();
                tasks.AddRange(Task.GetAllParentTasks());

                foreach (var workflowTaskBase in tasks)
                {
                    workflowTaskBase.IsRunning = false;
                    workflowTaskBase.UseLoggerFactory(_loggerFactory);
                }

                ((StartTask)Task).SetGlobalVariableSpace(_globalVariableSpace);

                // resume
                HasStarted = true;
                Task.IsRunning = true;

                await StartAsync();

                Task.IsRunning = false;
            }
        }

        /// <summary>
        /// Saves the workflow state and returns it as a json string.
        /// </summary>
        public string Save(bool isSnapShot = false)
        {
            var settings = GetJsonSerializerSettings();
            var container = new WorkflowPersistenceContainer {Workflow = this};
            if (isSnapShot)
            {
                // store all variables
                container.VariableSpace = new ConcurrentDictionary<string, object>(_globalVariableSpace.GetAll());
                container.IsSnapshot = true;

                // get all active tasks
                var runningTasks = GetRunningTasks(Task);
                foreach (var workflowTaskBase in runningTasks)
                {
                    // stop them
                    workflowTaskBase.IsRunning = false;

                    var taskContainer = new WorkflowTaskPersistenceContainer
                    {
                        Task = workflowTaskBase,
                        VariableSpace =
                            new ConcurrentDictionary<string, object>(workflowTaskBase.GetDataSnapShot().GetAll())
                    };

                    container.RunningTasks.Add(taskContainer);
                }
            }

            return JsonConvert.SerializeObject(container, settings);
        }

        private bool CheckIfWorkflowIsStillRunning()
        {
            if (!HasStarted)
            {
                return false;
            }

            if (Task.HasError)
            {
                return false;
            }

            var hasTriggersRunning = CheckIfTriggersAreRunning();

            if (!hasTriggersRunning)
                return !CheckHasCompleted();

            return hasTriggersRunning;
        }

        private void SetStartTask()
        {
            var startTask = new StartTask();
            Task = startTask;
            startTask.SetWorkflow(this);
        }

        private async Task<IWorkflowDataContext> StartInternally(IWorkflowDataContext context,
            bool overrideDefaultGlobalVariableSpace)
        {
            var startTask = (StartTask)Task;

            // no tasks available - do nothing
            if (!startTask.GetAllChildTasks().Any())
            {
                _logger.LogInformation("Workflow '{workflow}' - No tasks to execute.", this);
                return WorkflowDataContext.Create(this);
            }

            // don't override parent variable space if argument to retain has been passed
            _globalVariableSpace = _globalVariableSpace ?? WorkflowDataContext.Create(this);

            // flush data
            if (!startTask.RetainGlobalVariableSpace)
            {
                _globalVariableSpace = WorkflowDataContext.Create(this);
            }

            // override with parameters
            if (overrideDefaultGlobalVariableSpace && context != null && context.Has(GlobalVariableKey))
            {
                _globalVariableSpace = context.Get<IWorkflowDataContext>(GlobalVariableKey);
            }

            startTask.SetWorkflow(this);
            startTask.SetGlobalVariableSpace(_globalVariableSpace);
            startTask.SetVariableSpace(context);
            Task.UseLoggerFactory(_loggerFactory);
            HasStarted = true;
            _logger.LogInformation("Workflow '{workflow}' starting...", this);

            var executionTask = Task.StartAsync();

            try
            {
                await executionTask.ContinueWith(_ =>
                {
                    if (!Task.HasError) return;

                    // if an error occurred rethrow it inside caller context
                    // additionally this prevents the hidden exceptions in the trigger threads
                    var tasks = Task.GetAllParentTasks();
                    foreach (var task in tasks)
                    {
                        if (task.LastThrownException != null)
                            throw task.LastThrownException;
                    }

                }, CancellationToken);
                while (IsRunning && !CancellationToken.IsCancellationRequested)
                {
                    // break the loop if an error has occurred
                    if (executionTask.IsFaulted && executionTask.Exception != null)
                    {
                        throw executionTask.Exception;
                    }

                    await System.Threading.Tasks.Task.Yield();
                    await System.Threading.Tasks.Task.Delay(1, CancellationToken);
                }
            }
            finally
            {
                executionTask?.Dispose();

                if (Task.HasError)
                {
                    _logger.LogInformation("Workflow '{workflow}' completed with errors.", this);
                    throw Task.LastThrownException;
                }

                _logger.LogInformation("Workflow '{workflow}' completed.", this);
            }


            // collect return variables
            // this is accomplished by iterating through all task in
            // the root task's selection (branch) and merge the return variables into the result context
            var results = Task.GetAllChildTasks()
                .Where(x => x.HasCompleted && !x.GetAllChildTasks().Any()).ToList();
            var dataContext = WorkflowDataContext.Create(this);

            foreach (var task in results)
            {
                foreach (var kv in task.GetDataSnapShot().GetAll())
                {
                    dataContext[kv.Key] = kv.Value;
                }
            }

            return dataContext;
        }

        public static Workflow Load(string json, ILoggerFactory loggerFactory = null)
        {
            var settings = GetJsonSerializerSettings(new WorkflowJsonSerializationBinder(GetResolvedTaskTypes()));
            var wf = JsonConvert.DeserializeObject<WorkflowPersistenceContainer>(json, settings).Workflow;

            if (loggerFactory != null)
            {
                wf.UseLoggerFactory(loggerFactory);
            }

            // check if the workflow needs to be upgraded to the latest format
            if (wf.Version < 2)
            {
                wf.UpgradeToLatestVersion();
            }

            return wf;
        }

        public static IEnumerable<Type> GetResolvedTaskTypes()
        {
            return
                AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(s =>
                    {
                        try
                        {
                            return s.GetTypes();
                        }
                        catch (System.Reflection.ReflectionTypeLoadException ex)
                        {
                            return ex.Types;
                        }
                        catch (Exception)
                        {
                            return Array.Empty<Type>();
                        }
                    })
                    .Where(p => p != null && typeof(IWorkflowTaskBase).IsAssignableFrom(p)).ToList();
        }

        private IEnumerable<IWorkflowTaskBase> GetRunningTasks(IWorkflowTaskBase task)
        {
            return task.GetAllChildTasks().Where(x => x.IsRunning).ToList();
        }

        public static JsonSerializerSettings GetJsonSerializerSettings(
            Newtonsoft.Json.Serialization.ISerializationBinder binder = null)
        {
            var jsonSerializerSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                ObjectCreationHandling = ObjectCreationHandling.Auto,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                TypeNameHandling = TypeNameHandling.Objects,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                MetadataPropertyHandling = MetadataPropertyHandling.Default,
                MaxDepth = int.MaxValue,
                TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
            };

            if (binder != null)
            {
                jsonSerializerSettings.SerializationBinder = binder;
            }

            return jsonSerializerSettings;
        }

        public override string ToString()
        {
            return $"[{GetType().Name}] - '{Name}' (HasStarted: {HasStarted}, Strategy: {GetTriggerStrategy()})";
        }

        /// <summary>
        /// Checks if any trigger is available.
        /// </summary>
        public bool CheckIfTriggersAreRunning()
        {
            foreach (var parentTask in Task.GetAllParentTasks())
            {
                if (!parentTask.StopSignalReceived)
                {
                    return true;
                }
            }

            return false;
        }

        private void RenewCancellationToken()
        {
            CancellationTokenSource?.Dispose();
            CancellationTokenSource = new CancellationTokenSource();
            CancellationToken = CancellationTokenSource.Token;
        }

        public static IWorkflow CreateFrom(Workflow workflow)
        {
            return new Workflow
            {
                Id = workflow.Id,
                Name = workflow.Name,
                Version = workflow.Version
            };
        }
    }
}
