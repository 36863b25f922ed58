/*
 * Fires the workflow when the file system reports a change under a configured path, using one
 * FileSystemWatcher per trigger. Setup disposes any earlier watcher, builds a new one from the
 * current Path, Filter, NotifyFilters and IncludeSubdirectories values with events switched off,
 * and routes its four events to a single handler. Enabling then switches events on. The handler
 * writes the FileInfo, the path under the "FilePath" name and the raw event args as outputs, then
 * fires only if the flag for that change kind is set. Teardown unhooks the handler and disposes
 * the watcher, so setup must run again before the next enable.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Triggers;

/// <summary>
///     <see cref="FileTrigger" />
///     class.<br />
/// </summary>
[WorkflowTaskOutputDefinition(typeof(FileSystemEventArgs), Description = "Emits the FileSystemEventArgs of the FileSystemWatchers.", IsDefault = true)]
[WorkflowTaskOutputDefinition(typeof(FileInfo), Description = "Emits the file info object taken from the FileSystemWatchers EventArgs.")]
[WorkflowTaskOutputDefinition(typeof(string), Name = "FilePath", Description = "Emits the file path taken from the FileSystemWatchers EventArgs.")]
[WorkflowTaskCategory("Core Triggers", ContentProperty = "Path", AdditionalContentProperty = "Filter")]
[Description("Triggers a workflow when a file or directory is created, changed, deleted, or renamed in the specified path.")]
public sealed class FileTrigger : WorkflowTaskTriggerBase
{
    private string _filter;
    private bool _includeSubdirectories;
    /// <summary>
    /// All four event flags default to false, so a new trigger writes outputs on every event but
    /// fires on none until at least one flag is set.
    /// </summary>
    private bool _onChangeEventEnabled;
    private bool _onCreateEventEnabled;
    private bool _onDeleteEventEnabled;
    private bool _onRenamedEventEnabled;
    private string _path;
    private FileSystemWatcher _watcher;

    /// <summary>
    /// The default watches file and directory name changes plus last-write times; which Changed
    /// events arrive depends on these flags.
    /// </summary>
    private NotifyFilters _notifyFilters = NotifyFilters.DirectoryName
                                           | NotifyFilters.FileName
                                           | NotifyFilters.LastWrite;

    [Category("0 - Task Specific")]
    [DisplayName("Path")]
    [Description("The path to the file or directory to watch.")]
    public string Path
    {
        get => _path;
        set => SetField(ref _path, value);
    }

    [Category("0 - Task Specific")]
    [DisplayName("Filter")]
    [Description("The filter to apply to the files in the directory.")]
    public string Filter
    {
        get => _filter;
        set => SetField(ref _filter, value);
    }

    [Category("0 - Task Specific")]
    [DisplayName("Notify Filters")]
    [Description("The type of changes to watch for.")]
    public NotifyFilters NotifyFilters
    {
        get => _notifyFilters;
        set => SetField(ref _notifyFilters, value);
    }

    [Category("0 - Task Specific")]
    [DisplayName("Include Subdirectories")]
    [Description("Indicates whether subdirectories within the specified path should be monitored.")]
    public bool IncludeSubdirectories
    {
        get => _includeSubdirectories;
        set => SetField(ref _includeSubdirectories, value);
    }

    [Category("0 - Task Specific")]
    [DisplayName("Trigger on Changes")]
    [Description("Indicates whether the trigger should be fired when a file has been changed.")]
    public bool OnChangeEventEnabled
    {
        get => _onChangeEventEnabled;
        set => SetField(ref _onChangeEventEnabled, value);
    }

    [Category("0 - Task Specific")]
    [DisplayName("Trigger on Deletes")]
    [Description("Indicates whether the trigger should be fired when a file has been deleted.")]
    public bool OnDeleteEventEnabled
    {
        get => _onDeleteEventEnabled;
        set => SetField(ref _onDeleteEventEnabled, value);
    }

    [Category("0 - Task Specific")]
    [DisplayName("Trigger on Creates")]
    [Description("Indicates whether the trigger should be fired when a file has been created.")]
    public bool OnCreateEventEnabled
    {
        get => _onCreateEventEnabled;
        set => SetField(ref _onCreateEventEnabled, value);
    }

    [Category("0 - Task Specific")]
    [DisplayName("Trigger on Renames")]
    [Description("Indicates whether the trigger should be fired when a file has been renamed.")]
    public bool OnRenamedEventEnabled
    {
        get => _onRenamedEventEnabled;
        set => SetField(ref _onRenamedEventEnabled, value);
    }

    public FileTrigger()
    {
        Name = "File Trigger";
    }

    protected override Task<bool> DoSetupAsync()
    {
        _watcher?.Dispose();

        // Path, Filter, NotifyFilters and IncludeSubdirectories are copied once here, so later
        // edits reach the watcher only after setup runs again; the Path setter throws if the
        // directory does not exist, which fails setup.
        _watcher = new FileSystemWatcher
        {
            Path = Path,
            Filter = Filter,
            NotifyFilter = NotifyFilters,
            EnableRaisingEvents = false,
            IncludeSubdirectories = IncludeSubdirectories
        };

        // One handler serves all four events; Renamed passes RenamedEventArgs, whose FullPath is
        // the new name, through the same FileSystemEventArgs parameter.
        _watcher.Changed += _watcher_SomethingHappened;
        _watcher.Deleted += _watcher_SomethingHappened;
        _watcher.Created += _watcher_SomethingHappened;
        _watcher.Renamed += _watcher_SomethingHappened;

        return Task.FromResult(false);
    }

    private void _watcher_SomethingHappened(object sender,
                                            FileSystemEventArgs e)
    {
        // Outputs are written before the flag checks, so they change on every event even when no
        // firing follows; for example, a deletion with OnDeleteEventEnabled false still replaces
        // FilePath in the context.
        var ctx = GetContext();
        // A FileInfo can be built for a deleted path; it only describes the path and reports
        // Exists as false.
        SetOutput(ctx, new FileInfo(e.FullPath),true);
        SetOutput(ctx, "FilePath", e.FullPath,true);
        SetOutput(ctx, e,true);

        // Each branch pairs one change kind with its flag, and an event whose flag is off falls
        // through without calling Trigger.
        if (e.ChangeType == WatcherChangeTypes.Changed && OnChangeEventEnabled)
        {
            Logger.LogDebug("[{Trigger}] File changed: {FilePath}", this,e.FullPath);
            Trigger(false, ctx);
        }
        else if (e.ChangeType == WatcherChangeTypes.Created && OnCreateEventEnabled)
        {
            Logger.LogDebug("[{Trigger}] File created: {FilePath}", this,e.FullPath);
            Trigger(false, ctx);
        }
        else if (e.ChangeType == WatcherChangeTypes.Deleted && OnDeleteEventEnabled)
        {
            Logger.LogDebug("[{Trigger}] File deleted: {FilePath}", this,e.FullPath);
            Trigger(false, ctx);
        }
        else if (e.ChangeType == WatcherChangeTypes.Renamed && OnRenamedEventEnabled)
        {
            Logger.LogDebug("[{Trigger}] File renamed: {FilePath}", this,e.FullPath);
            Trigger(false, ctx);
        }
    }

    protected override Task<bool> DoTearDownAsync()
    {
        if (_watcher != null)
        {
            // Handlers are removed before Dispose so the old watcher no longer calls into this
            // instance.
            _watcher.Changed -= _watcher_SomethingHappened;
            _watcher.Deleted -= _watcher_SomethingHappened;
            _watcher.Created -= _watcher_SomethingHappened;
            _watcher.Renamed -= _watcher_SomethingHappened;

            // The watcher field is cleared after the instance is disposed.
            _watcher?.Dispose();
            _watcher = null;
        }

        return Task.FromResult(false);
    }

    protected override Task<bool> DoEnableAsync(IWorkflowDataContext context)
    {
        if (_watcher != null)
        {
            // Events start flowing only here; without a prior setup there is no watcher and
            // enabling reports false.
            _watcher.EnableRaisingEvents = true;
            return Task.FromResult(true);
        }

        return Task.FromResult(false);
    }
}
