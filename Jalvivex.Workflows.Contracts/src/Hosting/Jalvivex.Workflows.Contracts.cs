/*
 * Declares the shared contracts of the workflow engine as interfaces, enums and string constants,
 * with no method bodies. A host builder keeps a list of start/stop interceptors, and each
 * interceptor receives a workflow's data context on start and returns one. Virtual file systems
 * hand out a tree of items: nodes carry children, and leaves carry string metadata and byte
 * content. A configurable variant adds editable options and validation. Tasks and triggers repeat
 * much of the same shape, and tasks link to one another as parents and children. Warning 1591,
 * about missing XML doc comments on public members, is suppressed here and restored after the last
 * declaration.
 */
#pragma warning disable 1591

namespace Jalvivex.Workflows.Contracts.Hosting
{
    public interface IManagedHostBuilder
    {
        /// <summary>
        /// The list has only a getter, so interceptors are registered by adding to the returned
        /// list, and the list reference cannot be replaced through this interface.
        /// </summary>
        System.Collections.Generic.IList<IWorkflowStartStopInterceptor> Interceptors { get; }

        /// <summary>
        /// The callback receives an IConfigurationManager, which can both read and add
        /// configuration sources.
        /// </summary>
        void PrepareConfiguration (System.Action<Microsoft.Extensions.Configuration.IConfigurationManager> action);

        void PrepareServices (System.Action<Microsoft.Extensions.DependencyInjection.IServiceCollection> action);

        /// <summary>
        /// All three parameters are optional and default to null, so Build() with no arguments is a
        /// valid call. preBuildAction receives the IHostApplicationBuilder itself, not only its
        /// configuration or services.
        /// </summary>
        Microsoft.Extensions.Hosting.IHost Build (string[] assemblyScanPaths = null, string pattern = null, System.Action<Microsoft.Extensions.Hosting.IHostApplicationBuilder> preBuildAction = null);
    }
}

namespace Jalvivex.Workflows.Contracts.Hosting
{
    public interface IWorkflowStartStopInterceptor
    {
        /// <summary>
        /// StartAsync takes a context and returns a Task of IWorkflowDataContext, so an interceptor
        /// may pass the given context on or hand back another one. The logger defaults to null, so
        /// implementations have to handle a call made without one.
        /// </summary>
        System.Threading.Tasks.Task<IWorkflowDataContext> StartAsync (IWorkflow workflow, IWorkflowDataContext context, Microsoft.Extensions.Logging.ILogger logger = null);

        /// <summary>
        /// Unlike StartAsync, StopAsync receives no data context and returns no value.
        /// </summary>
        System.Threading.Tasks.Task StopAsync (IWorkflow workflow, Microsoft.Extensions.Logging.ILogger logger = null);
    }
}

namespace Jalvivex.Workflows.Contracts.Services
{
    /// <summary>
    /// Start has the value 0, so an uninitialized field or default(HostedWorkflowAction) reads as
    /// Start.
    /// </summary>
    public enum HostedWorkflowAction
    {
        Start = 0,
        Stop = 1,
        Pause = 2,
        Delete = 3
    }
}

namespace Jalvivex.Workflows.Contracts.Services
{
    public interface IConfigurableVirtualFileSystem : IVirtualFileSystem
    {
        /// <summary>
        /// The list is read-only, but each option's Value has a setter, so configuration happens by
        /// writing to the option objects and not by replacing the list.
        /// </summary>
        System.Collections.Generic.IReadOnlyList<IVirtualFileSystemOption> Options { get; }

        /// <summary>
        /// Returns a sequence of strings rather than a single bool, so several results can be
        /// reported from one call.
        /// </summary>
        System.Collections.Generic.IEnumerable<string> Validate ();

        bool CanTest { get; }

        string Test ();
    }
}

namespace Jalvivex.Workflows.Contracts.Services
{
    /// <summary>
    /// Setup, CleanUp and IDisposable each give a separate lifecycle step, and the contract itself
    /// fixes no order among them.
    /// </summary>
    public interface IEvaluator : System.IDisposable
    {
        /// <summary>
        /// MaxCacheSize has a setter, so the cache limit can be changed after the evaluator is
        /// created.
        /// </summary>
        int MaxCacheSize { get; set; }

        /// <summary>
        /// The result is typed as object, so callers must cast it. verbatimString defaults to true
        /// and cacheTag to null. The default token equals CancellationToken.None, which can never
        /// be cancelled, so an evaluation runs to its end unless a real token is passed.
        /// </summary>
        object Evaluate (string query, IWorkflowDataContext dataContext, bool verbatimString = true, System.Threading.CancellationToken cancellationToken = default (System.Threading.CancellationToken), string cacheTag = null);

        void Setup ();

        void CleanUp ();
    }
}

namespace Jalvivex.Workflows.Contracts.Services
{
    public interface IVirtualFileSystem
    {
        string Name { get; }

        string Description { get; }

        /// <summary>
        /// Tag is the only settable member and is typed as object, so any value can be attached to
        /// an instance.
        /// </summary>
        object Tag { get; set; }

        VirtualFileSystemType Type { get; }

        IVirtualFileSystemNode GetRootNode ();

        /// <summary>
        /// Takes an IServiceProvider and returns an IVirtualFileSystem, so one instance can produce
        /// another that is built with the caller's services.
        /// </summary>
        IVirtualFileSystem GetInstance (System.IServiceProvider serviceProvider);

        /// <summary>
        /// recursive defaults to true and pattern to "*.*", so a call with only a resource
        /// identifier asks for the whole subtree. Results are typed as IVirtualFileSystemItem, so
        /// callers tell leaves from nodes with a type test.
        /// </summary>
        System.Collections.Generic.IEnumerable<IVirtualFileSystemItem> GetItems (string resourceIdentifier, bool recursive = true, string pattern = "*.*");

        /// <summary>
        /// Read returns and Save takes the whole content as one byte array, with the leaf object,
        /// not a path, naming the target.
        /// </summary>
        byte[] Read (IVirtualFileSystemLeaf leaf);

        void Save (IVirtualFileSystemLeaf leaf, byte[] data);

        void Delete (IVirtualFileSystemLeaf leaf);

        /// <summary>
        /// parent defaults to null, so CreateNode("name") is a valid call with no parent given.
        /// </summary>
        IVirtualFileSystemNode CreateNode (string name, IVirtualFileSystemNode parent = null);

        void DeleteNode (IVirtualFileSystemNode node);
    }
}

namespace Jalvivex.Workflows.Contracts.Services
{
    /// <summary>
    /// Name and ResourceIdentifier are get-only here, yet the interface raises PropertyChanged, so
    /// these values can change while a caller still holds the object.
    /// </summary>
    public interface IVirtualFileSystemItem : System.ComponentModel.INotifyPropertyChanged
    {
        string Name { get; }

        string ResourceIdentifier { get; }
    }
}

namespace Jalvivex.Workflows.Contracts.Services
{
    /// <summary>
    /// INotifyPropertyChanged is listed again although IVirtualFileSystemItem already brings it in;
    /// naming it twice has no effect in C#.
    /// </summary>
    public interface IVirtualFileSystemLeaf : IVirtualFileSystemItem, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The keys in VirtualFileSystemMetadataKeys are the ones declared for this dictionary.
        /// Both keys and values are strings, so a workflow id is stored in text form.
        /// </summary>
        System.Collections.Generic.IDictionary<string, string> Metadata { get; }
    }
}

namespace Jalvivex.Workflows.Contracts.Services
{
    public interface IVirtualFileSystemNode : IVirtualFileSystemItem, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Children are typed as IVirtualFileSystemItem, so one node can hold both leaves and
        /// further nodes.
        /// </summary>
        System.Collections.Generic.IEnumerable<IVirtualFileSystemItem> Children { get; }
    }
}

namespace Jalvivex.Workflows.Contracts.Services
{
    public interface IVirtualFileSystemOption : System.ComponentModel.INotifyPropertyChanged
    {
        string Key { get; }

        string DisplayName { get; }

        string Description { get; }

        string Group { get; }

        VirtualFileSystemOptionType Type { get; }

        /// <summary>
        /// Choices goes with VirtualFileSystemOptionType.Choice. The other option types have no
        /// member of their own for allowed values.
        /// </summary>
        System.Collections.Generic.IReadOnlyList<string> Choices { get; }

        bool IsRequired { get; }

        bool IsPersisted { get; }

        bool IsEnabled { get; }

        /// <summary>
        /// Value is the only settable member and is a string whatever the Type, so Boolean and
        /// Integer options are stored and exchanged as text.
        /// </summary>
        string Value { get; set; }
    }
}

namespace Jalvivex.Workflows.Contracts.Services
{
    public interface IWorkflowHostController
    {
        string Name { get;  }

        System.Collections.Generic.IReadOnlyList<HostedWorkflowInfo> GetWorkflows ();

        System.Collections.Generic.IReadOnlyList<HostedNodeInfo> GetNodes ();

        /// <summary>
        /// CanExecute takes the same arguments as Execute, so a caller can check an action against
        /// a workflow before running it.
        /// </summary>
        bool CanExecute (HostedWorkflowAction action, HostedWorkflowInfo workflow);

        void Execute (HostedWorkflowAction action, HostedWorkflowInfo workflow);

        /// <summary>
        /// Tags arrive as a single string and not as a list. queueForExecution is passed together
        /// with the new content in the same call.
        /// </summary>
        void Update (System.Guid workflowId, byte[] data, string name, string tags, bool queueForExecution);

        /// <summary>
        /// Content is read back by Guid as raw bytes, the same form that Update takes.
        /// </summary>
        byte[] GetContent (System.Guid workflowId);

        /// <summary>
        /// Schedule behaviors are given as plain strings, so callers compare them by text.
        /// </summary>
        System.Collections.Generic.IReadOnlyList<string> ScheduleBehaviors { get; }

        void UpdateExecutionOptions (System.Guid workflowId, HostedWorkflowExecutionOptions options);
    }
}

namespace Jalvivex.Workflows.Contracts.Services
{
    /// <summary>
    /// Every key starts with "workflow.", which keeps them apart from other metadata in a leaf's
    /// dictionary.
    /// </summary>
    public static class VirtualFileSystemMetadataKeys
    {
        public const string WorkflowId = "workflow.id";

        public const string WorkflowName = "workflow.name";

        public const string Tags = "workflow.tags";
    }
}

namespace Jalvivex.Workflows.Contracts.Services
{
    public enum VirtualFileSystemOptionType
    {
        Text = 0,
        MultilineText = 1,
        /// <summary>
        /// Password differs from Text only by this tag. Its Value is still a plain string in
        /// IVirtualFileSystemOption.
        /// </summary>
        Password = 2,
        Boolean = 3,
        Integer = 4,
        Choice = 5
    }
}

namespace Jalvivex.Workflows.Contracts.Services
{
    public enum VirtualFileSystemType
    {
        Default = 0,
        CompiledWorkflows = 1,
        /// <summary>
        /// FileSystem and Default share the value 0, so they compare equal, and converting 0 to its
        /// name gives one of the two without saying which.
        /// </summary>
        FileSystem = 0,
        Service = 2
    }
}

namespace Jalvivex.Workflows.Contracts.Tasks
{
    public interface IWorkflowTaskBase : System.ComponentModel.INotifyPropertyChanged, IVariableScopeSettings
    {
        /// <summary>
        /// Every task has its own identifier unique across all tasks.
        /// </summary>
        System.Guid InstanceIdentifier { get; }

        /// <summary>
        /// Every task type should have a unique identifier.
        /// </summary>
        System.Guid Identifier { get; }

        /// <summary>
        /// The name of the task.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Indicates if the task should use global variable as input and output.
        /// </summary>
        bool UseGlobalVariable { get; set; }

        /// <summary>
        /// Name of a local variable that should be used as input, if UseGlobalVariable is false.
        /// </summary>
        string CustomInputVariableName { get; set; }

        /// <summary>
        /// Name of a local variable that should be used as output, if UseGlobalVariable is false.
        /// </summary>
        string CustomOutputVariableName { get; set; }

        /// <summary>
        ///  Determines the time in milliseconds between the time the Task is ready to
        /// execute and the time the Task actually executes. This allows the user
        /// to implement time based diagnostics.
        /// </summary>
        int PreActionInterval { get; set; }

        /// <summary>
        ///  Determines the time in milliseconds between after the task has being fully executed.
        /// This allows the user to implement time-based diagnostics.
        /// </summary>
        int PostActionInterval { get; set; }

        /// <summary>
        /// Indicates if the task is currently running.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.Text.Json.Serialization.JsonIgnoreAttribute]
        bool IsRunning { get; set; }

        /// <summary>
        /// Indicates if the task has been completed.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.Text.Json.Serialization.JsonIgnoreAttribute]
        bool HasCompleted { get; }

        /// <summary>
        /// Indicates if the task should ignore when children tasks report the task as completed. Some tasks will report completion as 
        /// soon as the execution is done and child tasks are no longer needed.
        /// </summary>
        bool IgnoreTaskCompletionHandling { get; set; }

        /// <summary>
        /// Indicates if the process should ignore any exception thrown by the task.
        /// </summary>
        bool ContinueOnError { get; set; }

        /// <summary>
        /// Indicates if the task should retry the execution when is failed.
        /// </summary>
        bool RetryEnabled { get; set; }

        /// <summary>
        /// Maximum amount of retries. This only works when RetryEnabled is true.
        /// </summary>
        int MaxRetries { get; set; }

        /// <summary>
        /// Time between retries. This only works when RetryEnabled is true.
        /// </summary>
        System.TimeSpan RetryInterval { get; set; }

        /// <summary>
        /// Tell you if task has an error.
        /// </summary>
        bool HasError { get; set; }

        /// <summary>
        /// Description of error occurred while executing the activity.
        /// </summary>
        string LastErrorMessage { get; set; }

        /// <summary>
        /// Indicates if a stop has been requested.
        /// </summary>
        bool StopSignalReceived { get; }

        /// <summary>
        /// Stores the last exception that occurred during execution
        /// </summary>
        System.Exception LastThrownException { get; set; }

        /// <summary>
        /// Make the task ignore breakpoint triggers by the debugger if applicable.
        /// </summary>
        bool IgnoreIfDebuggerIsAttached { get; set; }

        /// <summary>
        /// Break execution when a debugger is present and task is about to be executed.
        /// </summary>
        bool BreakOnPreExecution { get; set; }

        /// <summary>
        /// Break execution when a debugger is present and task just finished execution.
        /// </summary>
        bool BreakOnPostExecution { get; set; }

        /// <summary>
        /// Indicates if the input should use the global scope rather than the current one.
        /// </summary>
        bool UseGlobalScopeForInput { get; set; }

        /// <summary>
        /// Indicates if the output should use the global scope rather than the current one.
        /// </summary>
        bool UseGlobalScopeForOutput { get; set; }

        /// <summary>
        /// Ticks here are a raw long count, and the interface does not fix their unit.
        /// </summary>
        long ElapsedTicks { get; }

        /// <summary>
        /// HasCancelled is read-only here, so code that holds only this interface changes that
        /// state through MarkAsCancelled.
        /// </summary>
        bool HasCancelled { get; }

        /// <summary>
        /// When this property is set to true and the task has not set the property UseGlobalScopeForInput. The input context will
        /// be search all the way up to the global context. When a context has the variable specified by <see cref="T:IWorkflowTaskBase.DataEntryIdentifier"/>. the
        /// execution of the task will use that context until the task ends.
        /// </summary>
        bool UseParentScopeForInput { get; set; }

        /// <summary>
        /// When this property is set to true and the task has not set the property UseGlobalScopeForOutput. The output context will
        /// be search all the way up to the global context. When a context has the variable specified by <see cref="T:IWorkflowTaskBase.DataEntryIdentifier"/>. the
        /// execution of the task will use that context until the task ends.
        /// </summary>
        bool UseParentScopeForOutput { get; set; }

        /// <summary>
        /// When set to true, if <see cref="P:IWorkflowTaskBase.UseGlobalVariable" /> is false, the variable assigned in <see cref="P:IWorkflowTaskBase.CustomInputVariableName" /> will be searched
        /// ascending toward the global context. If not found in the global context, null is used as input value. If found, the values is the same.
        /// This property is not supported if <see cref="P:IWorkflowTaskBase.UseGlobalVariable" /> is true.
        /// </summary>
        bool UseParentVariable { get; set; }

        /// <summary>
        /// Status is read-only here and sits apart from the separate flags IsRunning, HasCompleted,
        /// HasError and HasCancelled.
        /// </summary>
        Jalvivex.Workflows.Contracts.Enums.WorkflowTaskStatus Status { get; }

        void Reset ();

        /// <summary>
        /// Both GetAllChildTasks and GetChildTasks return the same element type, and the interface
        /// declares no rule on how far each one walks the graph.
        /// </summary>
        System.Collections.Generic.IEnumerable<IWorkflowTaskBase> GetAllChildTasks ();

        System.Collections.Generic.IEnumerable<IWorkflowTaskBase> GetChildTasks ();

        void ClearChildrenTasks ();

        void ClearParentTasks ();

        System.Collections.Generic.IEnumerable<IWorkflowTaskBase> GetAllParentTasks ();

        /// <summary>
        /// ExecuteAsync receives a context from its caller, while GetDataSnapShot returns one, so
        /// data enters and leaves a task through IWorkflowDataContext.
        /// </summary>
        System.Threading.Tasks.Task ExecuteAsync (IWorkflowDataContext context);

        IWorkflowDataContext GetDataSnapShot ();

        /// <summary>
        /// A logger factory is handed in after construction, so a task can be built before logging
        /// is set up.
        /// </summary>
        void UseLoggerFactory (Microsoft.Extensions.Logging.ILoggerFactory loggerFactory);

        System.Threading.Tasks.Task StartAsync ();

        /// <summary>
        /// Every object already inherits a public ToString from System.Object, so any class meets
        /// this member without writing it.
        /// </summary>
        string ToString ();

        System.Threading.Tasks.Task StopAsync ();

        /// <summary>
        /// Each add and remove call is awaitable and returns a task reference, so callers await the
        /// change and get a task back.
        /// </summary>
        System.Threading.Tasks.Task<IWorkflowTaskBase> AddChildAsync (IWorkflowTaskBase task);

        System.Threading.Tasks.Task<IWorkflowTaskBase> AddParentAsync (IWorkflowTaskBase task);

        System.Threading.Tasks.Task<IWorkflowTaskBase> RemoveChildAsync (IWorkflowTaskBase task);

        System.Threading.Tasks.Task<IWorkflowTaskBase> RemoveParentAsync (IWorkflowTaskBase task);

        /// <summary>
        /// This event is separate from PropertyChanged, and it uses a plain EventHandler with no
        /// state data attached.
        /// </summary>
        event System.EventHandler OnStateHasChanged;

        /// <summary>
        /// Returns a bool on demand, while HasCompleted is a property, so completion can also be
        /// checked through a method call.
        /// </summary>
        bool CheckFullCompletion ();

        void MarkAsCancelled ();
    }
}

namespace Jalvivex.Workflows.Contracts.Triggers
{
    /// <summary>
    /// Repeats many members of IWorkflowTaskBase without inheriting it or INotifyPropertyChanged,
    /// so a trigger cannot be used where a task is expected.
    /// </summary>
    public interface IWorkflowTaskTriggerBase
    {
        /// <summary>
        /// Every task has its own identifier unique across all tasks.
        /// </summary>
        System.Guid InstanceIdentifier { get; }

        /// <summary>
        /// Every task type should have a unique identifier.
        /// </summary>
        System.Guid Identifier { get; }

        /// <summary>
        /// The name of the task.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Indicates if the task should use global variable as input and output.
        /// </summary>
        bool UseGlobalVariable { get; set; }

        /// <summary>
        /// Name of a local variable that should be used as input, if UseGlobalVariable is false.
        /// </summary>
        string CustomInputVariableName { get; set; }

        /// <summary>
        /// Name of a local variable that should be used as output, if UseGlobalVariable is false.
        /// </summary>
        string CustomOutputVariableName { get; set; }

        /// <summary>
        ///  Determines the time in milliseconds between the time the Task is ready to
        /// execute and the time the Task actually executes. This allows the user
        /// to implement time based diagnostics.
        /// </summary>
        int PreActionInterval { get; set; }

        /// <summary>
        ///  Determines the time in milliseconds between after the task has being fully executed.
        /// This allows the user to implement time-based diagnostics.
        /// </summary>
        int PostActionInterval { get; set; }

        /// <summary>
        /// Indicates if the task is currently running.
        /// </summary>
        bool IsRunning { get; set; }

        /// <summary>
        /// Indicates if the task has been completed.
        /// </summary>
        bool HasCompleted { get; }

        /// <summary>
        /// Trigger is synchronous and both parameters are optional, so Trigger() runs with
        /// avoidResetStates false and a null context.
        /// </summary>
        void Trigger (bool avoidResetStates = false, IWorkflowDataContext context = null);

        string ToString ();

        void Reset ();

        /// <summary>
        /// A trigger's relatives are typed as tasks, so a trigger sits at the edge of a task graph.
        /// It offers GetAllChildTasks but no GetChildTasks.
        /// </summary>
        System.Collections.Generic.IEnumerable<Jalvivex.Workflows.Contracts.Tasks.IWorkflowTaskBase> GetAllChildTasks ();

        void ClearChildrenTasks ();

        void ClearParentTasks ();

        System.Collections.Generic.IEnumerable<Jalvivex.Workflows.Contracts.Tasks.IWorkflowTaskBase> GetAllParentTasks ();

        System.Threading.Tasks.Task ExecuteAsync (IWorkflowDataContext context);

        IWorkflowDataContext GetDataSnapShot ();

        void UseLoggerFactory (Microsoft.Extensions.Logging.ILoggerFactory loggerFactory);

        System.Threading.Tasks.Task StartAsync ();

        System.Threading.Tasks.Task StopAsync ();

        /// <summary>
        /// EnableAsync takes a data context and DisableAsync does not. Each reports its result as a
        /// bool.
        /// </summary>
        System.Threading.Tasks.Task<bool> EnableAsync (IWorkflowDataContext context);

        System.Threading.Tasks.Task<bool> DisableAsync ();
    }
}
#pragma warning restore 1591
