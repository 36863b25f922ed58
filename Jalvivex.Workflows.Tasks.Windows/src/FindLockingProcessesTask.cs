using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Tasks.Windows.Services;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks.Windows;

/// <summary>
/// Emits the processes that lock Path, which is resolved against the workflow before the lookup.
/// The children run inside this task while the Process objects are still alive.
/// </summary>
[WorkflowTaskCategory("Platform: Windows", "Environment & Operating System")]
[WorkflowTaskOutputDefinition(typeof(Process[]), Description = "Provides an array of Process objects that are locking the specified path.", IsDefault = true)]
[Description("Finds processes that are locking a given file or directory path using the Windows Restart Manager API.")]
public sealed class FindLockingProcessesTask : WorkflowTaskBase
{
    private string _path;
    private List<Process> _processes;

    /// <summary>
    /// The file or directory path to check for locking processes
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Path")]
    [Description("The file or directory path to check for locking processes")]
    public string Path
    {
        get => _path;
        set => SetField(ref _path, value);
    }

    /// <summary>
    /// Indicates whether to automatically dispose of the found processes after task execution. 
    /// When set to true, resources will be cleaned up automatically to prevent memory leaks.
    /// <remarks>
    /// If set to true, the Output will be disposed at the end of the task execution.
    /// </remarks>
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Auto Dispose")]
    [Description("Automatically dispose of the found processes after the task is executed.")]
    public bool AutoDispose
    {
        get => _autoDispose;
        set => SetField(ref _autoDispose, value);
    }

    private bool _autoDispose = true;

    public FindLockingProcessesTask()
    {
        Name = "Find Locking Processes Task";
    }

    protected override async Task<bool> DoAsync(IWorkflowDataContext context)
    {
        // An empty Path only logs a warning and returns true, so no output is set.
        if (string.IsNullOrWhiteSpace(Path))
        {
            Logger.LogWarning($"[{this}] Path is not set.");
            return true;
        }

        if (AutoDispose)
            DisposeProcesses();

        _processes = RestartManagerService.FindLockingProcesses(Resolve<string>(Path));

        Logger.LogDebug($"[{this}] Found {_processes.Count} locking process(es) for '{Path}'");

        SetOutput(context, _processes.ToArray());
        // The children must run before the processes are disposed below; returning false is there
        // so they are not run again on disposed objects.
        await DoExecuteChildrenTasksAsync(context);

        if (AutoDispose)
            DisposeProcesses();
        return false;
    }

    private void DisposeProcesses()
    {
        if (_processes != null)
        {
            foreach (var process in _processes)
            {
                process.Dispose();
            }

            // Clearing the list makes a repeated call, such as the one in teardown, do nothing.
            _processes = null;
        }
    }

    protected override Task<bool> DoSetupAsync()
    {
        return Task.FromResult(true);
    }

    protected override Task<bool> DoTearDownAsync()
    {
        DisposeProcesses();
        return Task.FromResult(true);
    }
}
