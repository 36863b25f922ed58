/*
 * Picks one running process and hands it, or just its main window handle, to the child tasks.
 * Selection has two modes. With a Query, each windowed process whose name starts with ProcessName
 * is tested by evaluating the query against a cloned context holding "processes" and "process".
 * Without one, ProcessName is read as a numeric id or as a name prefix. The chosen Process is kept
 * in _process so that it is spared by the finally block that disposes the enumerated processes;
 * AutoDispose, DisposeProcess and DoTearDownAsync release it around and after child execution.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Base;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that selects a process.
    /// </summary>
    [WorkflowTaskCategory("Core Extensions", "Environment & Operating System", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Process.png")]
    [WorkflowTaskOutputDefinition(typeof(Process), Description = "Provides the selected .NET Process object.", IsDefault = true)]
    [WorkflowTaskOutputDefinition(typeof(IntPtr), Description = "Provides the window handle as an IntPtr.")]
    [Description("A task that selects a process")]
    public sealed class SelectProcessTask : WorkflowTaskBase
    {
        #region Fields

        /// <summary>
        /// AutoDispose starts on, so the selected process is released once the child tasks finish.
        /// </summary>
        private bool _autoDispose = true;
        private bool _justExtractHandle;
        /// <summary>
        /// _process is the process handed on as output and the one exempt from the bulk disposal in
        /// the finally block; it stays referenced between runs.
        /// </summary>
        private Process _process;
        private string _processName;
        private string _query;

        #endregion Fields

        #region Properties

        /// <inheritdoc cref="SelectProcessTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Auto Dispose")]
        [Description("Automatically dispose of the process after the task is executed.")]
        public bool AutoDispose
        {
            get => _autoDispose;
            set => SetField(ref _autoDispose, value);
        }

        /// <inheritdoc cref="SelectProcessTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Just Extract Handle")]
        [Description("Just extract the handle of the process.")]
        public bool JustExtractHandle
        {
            get => _justExtractHandle;
            set => SetField(ref _justExtractHandle, value);
        }

        /// <inheritdoc cref="SelectProcessTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Process Name")]
        [Description("The name of the process to select")]
        public string ProcessName
        {
            get => _processName;
            set => SetField(ref _processName, value);
        }

        /// <inheritdoc cref="SelectProcessTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Query")]
        [Description("The query to use to select the process")]
        public string Query
        {
            get => _query;
            set => SetField(ref _query, value);
        }

        #endregion Properties

        #region Constructors

        /// <inheritdoc />
        public SelectProcessTask() : base() => Name = "Select Process Task";

        #endregion Constructors

        #region Methods

        /// <inheritdoc />
        protected override async Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Dispose of the process
            if (AutoDispose)
            {
                // Releases a process kept from a previous run before a new selection replaces it.
                DisposeProcess();
            }

            // Get the processes
            var processes = Process.GetProcesses();

            // Select the process
            try
            {
                // Select the process with the query
                if (!String.IsNullOrWhiteSpace(Query))
                {
                    // Clone the context
                    var localContext = context.Clone();

                    // Add the processes to the context
                    localContext.Set(processes, "processes");

                    // Loop through the processes
                    var list = processes.Where(x => x.MainWindowHandle != IntPtr.Zero && x.ProcessName.ToLower().StartsWith((ProcessName ?? String.Empty).ToLower())).ToArray();
                    // The first candidate whose query yields a boolean true is selected; a
                    // non-boolean result counts as no match. The query sees the cloned context,
                    // while the output goes to the original context.
                    foreach (var process in list)
                    {
                        // Add the process to the context
                        localContext["process"] = process;

                        // Evaluate the query
                        var result = Resolve(Query, localContext);

                        // If the result is a boolean and it is true, add the process to the context
                        if (result is bool b && b)
                        {
                            Logger.LogDebug(process != null
                                ? $"[{this}] Process '{process}' selected by query '{Query}'"
                                : $"[{this}] Process selected by query '{Query}' - Process not found");

                            if (JustExtractHandle)
                            {
                                // In handle mode only the IntPtr is emitted and the Process object
                                // is released at once, so _process is not updated.
                                SetOutput(context, process.MainWindowHandle);
                                process.Dispose();
                            }
                            else
                            {
                                SetOutput(context, process);
                                this._process = process;
                            }

                            break;
                        }
                    }

                    // Execute the child tasks
                    await DoExecuteChildrenTasksAsync(context, false);

                    // Dispose of the process
                    if (AutoDispose)
                    {
                        DisposeProcess();
                    }

                    // The query branch runs the children and returns here, so the ProcessName
                    // branch and the shared tail below do not run after it; the finally block
                    // still disposes the unselected processes.
                    return false;
                }
                
                // A numeric value is taken as a process id. Any other value is a case-insensitive
                // name prefix: "note" matches notepad, only processes with a main window qualify,
                // and the first one in enumeration order wins.
                if (!String.IsNullOrWhiteSpace(ProcessName))
                {
                    // Select the process
                    Process process = null;

                    // Get the process by id
                    if (int.TryParse(ProcessName, out var pid))
                    {
                        // GetProcessById throws when no such process is running, which lands in
                        // the catch below. It returns a Process object that is not in the
                        // processes array.
                        process = Process.GetProcessById(pid);
                    }
                    else
                    {
                        // Get the process by name
                        process = processes.FirstOrDefault(x => x.MainWindowHandle != IntPtr.Zero && x.ProcessName.ToLower().StartsWith(ProcessName.ToLower()));
                    }

                    // Take action depending on the value of justExtractHandle
                    if (JustExtractHandle)
                    {
                        SetOutput(context, process?.MainWindowHandle ?? IntPtr.Zero);
                        process?.Dispose();
                    }
                    else
                    {
                        SetOutput(context, process);
                        this._process = process;
                    }
                }

                Logger.LogDebug(_process != null
                    ? $"[{this}] Process '{_process}' selected by value '{ProcessName}'"
                    : $"[{this}] Process selected by value '{ProcessName}' - Process not found");
            }
            catch (Exception)
            {
                // Any exception during selection is rethrown, so the task fails under its own
                // retry and ContinueOnError settings; the finally block still runs first.
                throw;
            }
            finally
            {
                // Dispose of the other processes
                foreach (var p in processes)
                {
                    // Each enumerated process except the kept one is disposed, because only the
                    // selected one is passed on.
                    if (p != _process)
                    {
                        p.Dispose();
                    }
                }
            }

            // Execute the child tasks
            await DoExecuteChildrenTasksAsync(context, false);

            // Dispose of the process
            if (AutoDispose)
            {
                DisposeProcess();
            }

            return false;
        }

        /// <summary>
        /// Null-safe, so it can run before any process has been selected.
        /// </summary>
        private void DisposeProcess()
        {
            _process?.Dispose();
        }

        /// <inheritdoc />
        protected override Task<bool> DoSetupAsync() => Task.FromResult(true);

        /// <inheritdoc />
        protected override Task<bool> DoTearDownAsync()
        {
            // Teardown releases any process still held, which covers runs with AutoDispose turned
            // off.
            DisposeProcess();

            return Task.FromResult(true);
        }

        #endregion Methods
    }
}
