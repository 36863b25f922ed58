/*
 * Backs the workflow hosting panel. It takes host controllers from the publish target service,
 * loads the selected host's hosted workflows and nodes into observable collections, and runs
 * lifecycle actions, option edits, downloads into the editor and content replacement against that
 * host. Host calls run on worker threads through Task.Run while IsBusy disables the commands, and
 * the collections and status are updated after each await resumes. A DispatcherTimer triggers
 * silent refreshes every five seconds while AutoRefresh is on. The Edit* fields mirror the
 * selected workflow's execution options, and HasOptionChanges tracks whether they differ from it.
 * The public tuple-returning methods share ResolveCurrentHostedWorkflowAsync to find the instance
 * matching the editor's workflow and report outcomes as messages instead of message boxes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Contracts.Services;
using Jalvivex.Workflows.UI.Core.Services;
using Jalvivex.Workflows.UI.Core.Shared;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.UI.Core.ViewModels
{
    /// <summary>
    /// View model of the "Workflow Hosting" panel in the editor.
    /// An <see cref="IWorkflowHostController"/> defines WHERE workflows are hosted; this
    /// view model lists the hosted instances and lets the user start/stop/pause them
    /// and - via <see cref="UpdateSelectedCommand"/> - replace them with the version
    /// currently opened in the editor.
    /// </summary>
    public sealed class WorkflowHostViewModel : ObservableObject, IDisposable
    {
        private readonly ILogger<WorkflowHostViewModel> _logger;
        private readonly PublishTargetService _targetService;
        /// <summary>
        /// Drives the periodic silent refresh. It is started or stopped by AutoRefresh, and Dispose
        /// stops it.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;

        private EditorViewModel? _editorViewModel;
        private IWorkflowHostController? _selectedHost;
        private HostedWorkflowInfo? _selectedWorkflow;
        private bool _isBusy;
        /// <summary>
        /// Reentrancy guard for RefreshAsync. A refresh requested while another is in flight
        /// returns at once instead of running alongside it; such requests come from timer ticks,
        /// host switches and completed actions.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Set only around the SelectedWorkflow reassignment in RefreshAsync, so a silent refresh
        /// with pending edits keeps the user's Edit* values instead of reloading them.
        /// </summary>
        private bool _suppressOptionReload;
        private string? _statusText;
        private DateTimeOffset? _lastRefreshed;
        private bool _autoRefresh = true;
        private bool _queueAfterUpdate = true;
        /// <summary>
        /// Editable copies of the selected workflow's execution options. LoadOptionsFromSelection
        /// writes these fields directly, and UpdateOptionChanges compares them with the selected
        /// instance to set HasOptionChanges.
        /// </summary>
        private string? _editScheduleBehavior;
        private string? _editCronExpression;
        private int _editMaxRetries;
        private string? _editTags;
        private bool _hasOptionChanges;

        public ObservableCollection<IWorkflowHostController> Hosts { get; } = [];

        public ObservableCollection<HostedWorkflowInfo> Workflows { get; } = [];

        public ObservableCollection<HostedNodeInfo> Nodes { get; } = [];

        public WorkflowHostViewModel(ILoggerFactory loggerFactory, PublishTargetService targetService)
        {
            _logger = loggerFactory.CreateLogger<WorkflowHostViewModel>();
            _targetService = targetService;

            // Command predicates are re-evaluated only when RaiseCanExecuteChanged runs. That
            // happens whenever IsBusy, the host or workflow selection, the editor or
            // HasOptionChanges changes.
            RefreshCommand = new DelegateCommand(async () => await RefreshAsync(), () => SelectedHost != null && !IsBusy);
            ReloadHostsCommand = new DelegateCommand(LoadHosts, () => !IsBusy);

            // All four action commands share one shape. Each asks the host whether that action is
            // allowed for the selected workflow in its current state.
            StartCommand = CreateActionCommand(HostedWorkflowAction.Start);
            StopCommand = CreateActionCommand(HostedWorkflowAction.Stop);
            PauseCommand = CreateActionCommand(HostedWorkflowAction.Pause);
            DeleteCommand = CreateActionCommand(HostedWorkflowAction.Delete);

            UpdateSelectedCommand = new DelegateCommand(async () => await UpdateAsync(SelectedWorkflow), () => CanUpdate(SelectedWorkflow));
            // Targets the hosted instance matching the editor's workflow rather than the list
            // selection. FindCurrentWorkflow runs in both the execute and can-execute delegates,
            // so the target is looked up again at click time.
            UpdateCurrentCommand = new DelegateCommand(async () => await UpdateAsync(FindCurrentWorkflow()), () => CanUpdate(FindCurrentWorkflow()));
            OpenInEditorCommand = new DelegateCommand(async () => await OpenInEditorAsync(SelectedWorkflow), () => !IsBusy && SelectedHost != null && EditorViewModel != null && SelectedWorkflow != null);

            ApplyOptionsCommand = new DelegateCommand(async () => await ApplyOptionsAsync(), () => !IsBusy && SelectedHost != null && SelectedWorkflow != null && HasOptionChanges);
            ResetOptionsCommand = new DelegateCommand(LoadOptionsFromSelection, () => HasOptionChanges);

            // Background dispatcher priority lets input and rendering go first. Ticks pass silent
            // = true, so periodic refreshes neither set IsBusy, which would disable commands, nor
            // overwrite StatusText.
            _refreshTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(5) };
            _refreshTimer.Tick += async (_, _) => await RefreshAsync(true);

            // AutoRefresh defaults to true, so the timer starts with the view model.
            if (_autoRefresh)
                _refreshTimer.Start();

            // LoadHosts assigns SelectedHost, whose setter starts a refresh that is not awaited.
            // The constructor therefore returns before any workflow data has arrived.
            LoadHosts();
        }

        public INodifyCommand RefreshCommand { get; }

        public INodifyCommand ReloadHostsCommand { get; }

        public INodifyCommand StartCommand { get; }

        public INodifyCommand StopCommand { get; }

        public INodifyCommand PauseCommand { get; }

        public INodifyCommand DeleteCommand { get; }

        public INodifyCommand UpdateSelectedCommand { get; }

        public INodifyCommand UpdateCurrentCommand { get; }

        public INodifyCommand OpenInEditorCommand { get; }

        public INodifyCommand ApplyOptionsCommand { get; }

        public INodifyCommand ResetOptionsCommand { get; }

        /// <summary>
        /// The schedule behaviors supported by the selected host. Empty if the
        /// host does not support changing execution options.
        /// </summary>
        public IReadOnlyList<string> ScheduleBehaviors => SelectedHost?.ScheduleBehaviors ?? Array.Empty<string>();

        /// <summary>
        /// Derived from the host's behavior list, so the SelectedHost setter raises change
        /// notifications for both properties.
        /// </summary>
        public bool SupportsOptions => ScheduleBehaviors.Count > 0;

        public string? EditScheduleBehavior
        {
            get => _editScheduleBehavior;
            set
            {
                if (SetField(ref _editScheduleBehavior, value))
                {
                    // IsCronSchedule depends on the behavior. UpdateOptionChanges compares the
                    // cron expression only when the behavior is Cron, so a behavior change can
                    // also change HasOptionChanges.
                    OnPropertyChanged(nameof(IsCronSchedule));
                    UpdateOptionChanges();
                }
            }
        }

        public string? EditCronExpression
        {
            get => _editCronExpression;
            set { if (SetField(ref _editCronExpression, value)) UpdateOptionChanges(); }
        }

        public int EditMaxRetries
        {
            get => _editMaxRetries;
            set { if (SetField(ref _editMaxRetries, value)) UpdateOptionChanges(); }
        }

        public string? EditTags
        {
            get => _editTags;
            set { if (SetField(ref _editTags, value)) UpdateOptionChanges(); }
        }

        public bool IsCronSchedule
            => string.Equals(EditScheduleBehavior, "Cron", StringComparison.OrdinalIgnoreCase);

        public bool HasOptionChanges
        {
            get => _hasOptionChanges;
            // Set only by UpdateOptionChanges and after a successful option update. A change
            // re-evaluates the commands, which switches Apply and Reset.
            private set { if (SetField(ref _hasOptionChanges, value)) RaiseCanExecuteChanged(); }
        }

        /// <summary>
        /// The editor whose current workflow is updated and which the hosted workflow
        /// is opened in.
        /// </summary>
        public EditorViewModel? EditorViewModel
        {
            get => _editorViewModel;
            set
            {
                // The update and open commands depend on an editor being present, so they are
                // re-evaluated here.
                if (SetField(ref _editorViewModel, value))
                    RaiseCanExecuteChanged();
            }
        }

        public IWorkflowHostController? SelectedHost
        {
            get => _selectedHost;
            set
            {
                if (SetField(ref _selectedHost, value))
                {
                    // Results of the previous host are dropped before the new load, so no instance
                    // of another host can be acted on. If a workflow was selected, setting
                    // SelectedWorkflow to null also empties the Edit* fields.
                    Workflows.Clear();
                    Nodes.Clear();
                    SelectedWorkflow = null;
                    OnPropertyChanged(nameof(SelectedConfigurableHost));
                    OnPropertyChanged(nameof(HasHost));
                    OnPropertyChanged(nameof(ScheduleBehaviors));
                    OnPropertyChanged(nameof(SupportsOptions));
                    RaiseCanExecuteChanged();
                    // A non-silent refresh that is not awaited; RefreshAsync catches and logs its
                    // own failures. If a refresh is still in flight, this call returns without
                    // loading.
                    _ = RefreshAsync();
                }
            }
        }

        /// <summary>
        /// The selected host, if it can be configured (e.g. a database connection) -
        /// <c>null</c> otherwise.
        /// </summary>
        public IConfigurableVirtualFileSystem? SelectedConfigurableHost => SelectedHost as IConfigurableVirtualFileSystem;

        /// <summary>
        /// <c>true</c> if a host is selected.
        /// </summary>
        public bool HasHost => SelectedHost != null;

        public HostedWorkflowInfo? SelectedWorkflow
        {
            get => _selectedWorkflow;
            set
            {
                if (SetField(ref _selectedWorkflow, value))
                {
                    OnPropertyChanged(nameof(HasSelectedWorkflow));

                    // RefreshAsync sets the suppression flag while re-selecting the refreshed
                    // instance. Only that path skips the reload; a user selection always loads the
                    // new workflow's options.
                    if (!_suppressOptionReload)
                        LoadOptionsFromSelection();

                    RaiseCanExecuteChanged();
                }
            }
        }

        public bool HasSelectedWorkflow => SelectedWorkflow != null;

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetField(ref _isBusy, value))
                    RaiseCanExecuteChanged();
            }
        }

        public bool AutoRefresh
        {
            get => _autoRefresh;
            set
            {
                if (SetField(ref _autoRefresh, value))
                {
                    // Stopping the timer does not cancel a refresh that is already running; it
                    // only prevents further ticks.
                    if (value)
                        _refreshTimer.Start();
                    else
                        _refreshTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Queue the replaced workflow for a start right after the update.
        /// </summary>
        public bool QueueAfterUpdate
        {
            get => _queueAfterUpdate;
            // Read once per update in UpdateAsync before the upload, so toggling it during an
            // upload affects only the next update.
            set => SetField(ref _queueAfterUpdate, value);
        }

        public string? StatusText
        {
            get => _statusText;
            private set => SetField(ref _statusText, value);
        }

        public DateTimeOffset? LastRefreshed
        {
            get => _lastRefreshed;
            private set => SetField(ref _lastRefreshed, value);
        }

        /// <summary>
        /// Computed on each read. Within this class its change notification is raised only after
        /// opening a hosted workflow.
        /// </summary>
        public bool IsCurrentWorkflowHosted => FindCurrentWorkflow() != null;

        public string? CurrentWorkflowName => EditorViewModel?.GetWorkflow()?.Name;

        /// <summary>
        /// The hosted instance of the workflow currently open in the editor, or <c>null</c>.
        /// </summary>
        public HostedWorkflowInfo? CurrentHostedWorkflow => FindCurrentWorkflow();

        /// <summary>
        /// <c>true</c> if the selected host has all its required configuration values filled.
        /// Always <c>true</c> for hosts that cannot be configured.
        /// </summary>
        public bool IsHostConfigured
            => SelectedHost != null && GetConfigurationErrors(SelectedHost).Count == 0;

        /// <summary>
        /// <c>true</c> if a configured host is available and the current workflow is hosted.
        /// </summary>
        public bool CanPushCurrentWorkflow => IsHostConfigured && CanUpdate(FindCurrentWorkflow());

        /// <summary>
        /// Pushes the workflow currently open in the editor to the selected host:
        /// resolves its hosted instance and replaces the content.
        /// Returns success plus a short assistant-friendly message.
        /// </summary>
        public async Task<(bool Success, string Message)> PushCurrentWorkflowAsync()
        {
            // Resolution checks the host, its configuration, the presence of the instance and
            // IsBusy. Whenever the returned target is null, the error message is set.
            var (host, target, error) = await ResolveCurrentHostedWorkflowAsync();

            if (target == null)
                return (false, error!);

            // Calls the two-argument overload with the resolved host. It can still show the
            // id-mismatch prompt and an error message box.
            var success = await UpdateAsync(host!, target);

            // The failure message is taken from StatusText as UpdateAsync leaves it, with a fixed
            // fallback when it is null.
            return success
                ? (true, $"'{target.Name}' in '{host!.Name}' was updated with the workflow currently open in the editor.")
                : (false, StatusText ?? $"Pushing '{target.Name}' was not completed.");
        }

        /// <summary>
        /// Executes an action (start, stop, pause) on the hosted instance of the
        /// workflow currently open in the editor.
        /// </summary>
        public async Task<(bool Success, string Message)> ExecuteOnCurrentWorkflowAsync(HostedWorkflowAction action)
        {
            // Deletion is refused before resolution, so no host call or refresh happens for it.
            if (action == HostedWorkflowAction.Delete)
                return (false, "Deleting a hosted workflow is not allowed through the assistant.");

            var (host, target, error) = await ResolveCurrentHostedWorkflowAsync();

            if (target == null)
                return (false, error!);

            // Same state check as CreateActionCommand's predicate, but it returns an explanatory
            // message instead of disabling a button.
            if (!host!.CanExecute(action, target))
                return (false, $"'{action}' is not possible for '{target.Name}' in its current state ({target.Status}).");

            IsBusy = true;
            StatusText = $"{action} '{target.Name}'...";

            try
            {
                // Unlike ExecuteAsync, this path shows no message box. Failure is reported only
                // through the returned tuple, StatusText and the log.
                await Task.Run(() => host.Execute(action, target));

                _logger.LogInformation("Executed '{Action}' for hosted workflow '{Workflow}' on '{Host}'", action, target.Name, host.Name);

                StatusText = $"'{action}' executed for '{target.Name}'.";
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "'{Action}' failed for hosted workflow '{Workflow}'", action, target.Name);
                StatusText = $"{action} failed: {exception.Message}";
                // Returning inside try still runs finally, so IsBusy is cleared. No refresh
                // follows a failure.
                return (false, StatusText);
            }
            finally
            {
                IsBusy = false;
            }

            // A silent refresh leaves StatusText untouched, so the success text set above becomes
            // the returned message.
            await RefreshAsync(true);
            return (true, StatusText);
        }

        /// <summary>
        /// Updates the execution options of the hosted instance of the workflow
        /// currently open in the editor. Unspecified options stay unchanged.
        /// </summary>
        public async Task<(bool Success, string Message)> UpdateCurrentWorkflowOptionsAsync(
            string? scheduleBehavior,
            string? cronExpression,
            int? maxRetries,
            string? tags)
        {
            var (host, target, error) = await ResolveCurrentHostedWorkflowAsync();

            if (target == null)
                return (false, error!);

            // An empty behavior list means the host does not support options, matching
            // SupportsOptions.
            if (host!.ScheduleBehaviors.Count == 0)
                return (false, $"'{host.Name}' does not support changing execution options.");

            if (!string.IsNullOrWhiteSpace(scheduleBehavior))
            {
                // The argument is trimmed, matched case-insensitively and replaced with the host's
                // own spelling. For example, ' cron ' becomes the listed 'Cron' entry.
                var match = host.ScheduleBehaviors
                    .FirstOrDefault(b => string.Equals(b, scheduleBehavior.Trim(), StringComparison.OrdinalIgnoreCase));

                if (match == null)
                    return (false, $"Unknown schedule behavior '{scheduleBehavior}'. Supported: {string.Join(", ", host.ScheduleBehaviors)}.");

                scheduleBehavior = match;
            }

            // Null arguments keep the instance's current values, and so does a blank behavior. An
            // empty or whitespace string for cron or tags is not null, so after trimming it sends
            // '' and clears the value; for example, tags '  ' becomes ''.
            var options = new HostedWorkflowExecutionOptions
            {
                ScheduleBehavior = string.IsNullOrWhiteSpace(scheduleBehavior) ? target.ScheduleBehavior : scheduleBehavior,
                CronExpression = cronExpression?.Trim() ?? target.CronExpression,
                MaxRetries = maxRetries ?? target.MaxRetries,
                Tags = tags?.Trim() ?? target.Tags
            };

            IsBusy = true;
            StatusText = $"Updating execution options of '{target.Name}'...";

            try
            {
                await Task.Run(() => host.UpdateExecutionOptions(target.Id, options));

                _logger.LogInformation("Execution options of hosted workflow '{Workflow}' updated on '{Host}'", target.Name, host.Name);

                // IsActive is the state from the last refresh, not a fresh query.
                StatusText = target.IsActive
                    ? $"Options of '{target.Name}' updated - they apply to the next run."
                    : $"Options of '{target.Name}' updated.";
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Updating execution options of '{Workflow}' failed", target.Name);
                StatusText = $"Update failed: {exception.Message}";
                return (false, StatusText);
            }
            finally
            {
                IsBusy = false;
            }

            // Pending edits are cleared only when the panel is showing this exact instance. The
            // silent refresh that follows then reloads the Edit* fields, because nothing is
            // pending and suppression stays off.
            if (ReferenceEquals(SelectedWorkflow, target))
                HasOptionChanges = false;

            await RefreshAsync(true);
            return (true, StatusText);
        }

        /// <summary>
        /// Resolves the selected host, its configuration and the hosted instance of the
        /// workflow currently open in the editor. The error is set (and the workflow is
        /// null) whenever something is missing or invalid.
        /// </summary>
        private async Task<(IWorkflowHostController? Host, HostedWorkflowInfo? Workflow, string? Error)> ResolveCurrentHostedWorkflowAsync()
        {
            // The host is captured once, so every later step uses the same controller even if the
            // selection changes during an await.
            var host = SelectedHost;

            if (host == null)
                return (null, null, "No workflow host is selected in the Workflow Hosting pane.");

            var configurationErrors = GetConfigurationErrors(host);

            if (configurationErrors.Count > 0)
                return (host, null, $"'{host.Name}' is not configured: {string.Join(" ", configurationErrors)}");

            // The list is loaded only when it is empty, for example before any refresh has
            // completed; a non-empty list is used as it is. ConfigureAwait(true) resumes on the
            // dispatcher thread, where Workflows is read next.
            if (Workflows.Count == 0)
                await RefreshAsync(true).ConfigureAwait(true);

            var target = FindCurrentWorkflow();

            if (target == null)
                return (host, null, $"The current workflow is not hosted on '{host.Name}'. Publish it once via the publish dialog first.");

            // Busy is checked after any refresh. A silent refresh does not set IsBusy, so that
            // refresh cannot cause this rejection.
            if (IsBusy)
                return (host, null, "The workflow host is busy. Please try again in a moment.");

            return (host, target, null);
        }

        private static List<string> GetConfigurationErrors(IWorkflowHostController host)
        {
            // Hosts that cannot be configured have nothing to validate and yield no errors.
            if (host is not IConfigurableVirtualFileSystem configurable)
                return [];

            // A null result and blank entries both count as no error.
            return configurable.Validate()?
                .Where(error => !string.IsNullOrWhiteSpace(error))
                .ToList() ?? [];
        }

        public void Dispose()
        {
            // Stopping the timer ends the periodic refreshes; no other resource is released here.
            _refreshTimer.Stop();
        }

        private void LoadHosts()
        {
            // The previous host's type is remembered, so a reload reselects the same kind of host
            // even if the controller instances are replaced. If no host of that type remains, the
            // first host is chosen; with an empty list, the selection becomes null.
            var previous = SelectedHost?.GetType();

            Hosts.Clear();

            foreach (var controller in _targetService.GetHostControllers())
                Hosts.Add(controller);

            // If the chosen controller is the same instance as before, the setter sees no change
            // and starts no refresh.
            SelectedHost = Hosts.FirstOrDefault(x => x.GetType() == previous) ?? Hosts.FirstOrDefault();

            StatusText = Hosts.Count == 0
                ? "No workflow host available. Install a publish target that supports hosting (e.g. the hosting database)."
                : null;
        }

        /// <summary>
        /// Reloads the hosted workflows and nodes of the selected host.
        /// </summary>
        public async Task RefreshAsync(bool silent = false)
        {
            // The host is captured before the guard so that the whole refresh reads from one
            // controller.
            var host = SelectedHost;

            if (host == null || _isRefreshing)
                return;

            _isRefreshing = true;

            if (!silent)
                IsBusy = true;

            try
            {
                // The selection is remembered by id, because the list is rebuilt with the
                // instances the host returns.
                var selectedId = SelectedWorkflow?.Id;

                // Both host calls run off the dispatcher thread, one after the other, and the
                // collections are changed only after the awaits resume.
                var workflows = await Task.Run(() => host.GetWorkflows());
                var nodes = await Task.Run(() => host.GetNodes());

                // If either host call throws, the current lists stay as they were, because
                // clearing happens only after both calls succeed.
                Workflows.Clear();

                foreach (var workflow in workflows)
                    Workflows.Add(workflow);

                Nodes.Clear();

                foreach (var node in nodes)
                    Nodes.Add(node);

                // A refreshed instance is a different object, so this assignment also reloads the
                // edit fields from the fresh values, except on a silent refresh while edits are
                // pending, which keeps them.
                _suppressOptionReload = silent && HasOptionChanges;
                // If the id is no longer listed, for example after a delete, SelectedWorkflow
                // becomes null and the edit fields are emptied.
                SelectedWorkflow = Workflows.FirstOrDefault(x => x.Id == selectedId);
                _suppressOptionReload = false;

                LastRefreshed = DateTimeOffset.Now;

                // Silent refreshes leave StatusText alone, so a message from an action or option
                // update stays visible.
                if (!silent)
                    StatusText = $"{Workflows.Count} workflow(s), {Nodes.Count} node(s) on '{host.Name}'.";
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Loading data from host '{Host}' failed", host.Name);

                if (!silent)
                    StatusText = $"Loading from '{host.Name}' failed: {exception.Message}";
            }
            finally
            {
                // Reset in finally, so a failed load does not block every later refresh.
                _isRefreshing = false;

                if (!silent)
                    IsBusy = false;
            }
        }

        private DelegateCommand CreateActionCommand(HostedWorkflowAction action)
            => new(async () => await ExecuteAsync(action), () => !IsBusy && SelectedHost != null && SelectedWorkflow != null && SelectedHost.CanExecute(action, SelectedWorkflow));

        private async Task ExecuteAsync(HostedWorkflowAction action)
        {
            var host = SelectedHost;
            var workflow = SelectedWorkflow;

            if (host == null || workflow == null)
                return;

            // Only Delete asks for confirmation; declining returns before IsBusy is set.
            if (action == HostedWorkflowAction.Delete)
            {
                var result = MessageBox.Show($"Delete workflow '{workflow.Name}' from '{host.Name}'?", "Workflow Hosting",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;
            }

            IsBusy = true;
            StatusText = $"{action} '{workflow.Name}'...";

            try
            {
                await Task.Run(() => host.Execute(action, workflow));

                _logger.LogInformation("Executed '{Action}' for hosted workflow '{Workflow}' on '{Host}'", action, workflow.Name, host.Name);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "'{Action}' failed for hosted workflow '{Workflow}'", action, workflow.Name);
                StatusText = $"{action} failed: {exception.Message}";
                // Failures are shown in a message box here, unlike ExecuteOnCurrentWorkflowAsync.
                MessageBox.Show(exception.Message, $"{action} '{workflow.Name}'", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }

            // This non-silent refresh runs after both success and failure, so its count summary
            // replaces the action's status text.
            await RefreshAsync();
        }

        /// <summary>
        /// The hosted instance that corresponds to the workflow currently open in the editor.
        /// A workflow published once keeps its identity, so the content id matches.
        /// </summary>
        private HostedWorkflowInfo? FindCurrentWorkflow()
        {
            // Matching is tried first by hosted id, then by the content id the instance records.
            // For editor id G, an instance whose Id is G wins over another whose ContentWorkflowId
            // is G.
            var selectedId = EditorViewModel?.GetWorkflow()?.Id;

            if (selectedId == null)
                return null;

            return Workflows.FirstOrDefault(x => x.Id == selectedId)
                ?? Workflows.FirstOrDefault(x => x.ContentWorkflowId == selectedId);
        }

        /// <summary>
        /// Shared by both update commands and CanPushCurrentWorkflow; it requires an open editor
        /// workflow as well as a target.
        /// </summary>
        private bool CanUpdate(HostedWorkflowInfo? target)
            => !IsBusy && SelectedHost != null && EditorViewModel?.GetWorkflow() != null && target != null;

        private async Task UpdateAsync(HostedWorkflowInfo? target)
        {
            // Uses the current SelectedHost, so the command acts on the host shown in the panel.
            await UpdateAsync(SelectedHost, target);
        }

        /// <summary>
        /// Opens the hosted workflow in the editor - e.g. to edit it and push it back
        /// with <see cref="UpdateSelectedCommand"/>. The current editor content is asked for already.
        /// </summary>
        private async Task OpenInEditorAsync(HostedWorkflowInfo? target)
        {
            var host = SelectedHost;
            var editor = EditorViewModel;

            if (host == null || editor == null || target == null)
                return;

            // The user is asked only when the editor already holds a workflow that would be
            // replaced.
            if (editor.GetWorkflow() != null)
            {
                var result = MessageBox.Show(
                    $"Open hosted workflow '{target.Name}' in the editor?{Environment.NewLine}{Environment.NewLine}The workflow currently open in the editor will be replaced.",
                    "Open hosted workflow", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;
            }

            IsBusy = true;
            StatusText = $"Downloading '{target.Name}' from '{host.Name}'...";

            try
            {
                var content = await Task.Run(() => host.GetContent(target.Id));

                // Null or empty content is turned into an exception, so the shared catch reports
                // it.
                if (content == null || content.Length == 0)
                    throw new InvalidOperationException("The host returned no content for this workflow.");

                // The size is shown in KB with one decimal; for example, 2560 bytes shows as 2.5
                // KB.
                StatusText = $"Opening '{target.Name}' ({content.Length / 1024.0:0.0} KB)...";

                // If a file was open in the editor, it should no longer be saved over.
                editor.FileName = null;
                // The hosted link is cleared before opening. If OpenWorkflowAsync throws, the
                // editor is therefore not left pointing at an earlier host.
                editor.SetHostedSource(null, null);

                await editor.OpenWorkflowAsync(content);

                // From now on the workflow can be pushed back to where it came from.
                editor.SetHostedSource(host, target);

                _logger.LogInformation("Hosted workflow '{Workflow}' opened from '{Host}'", target.Name, host.Name);

                StatusText = $"'{target.Name}' opened in editor.";
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Opening hosted workflow '{Workflow}' failed", target.Name);
                StatusText = $"Open failed: {exception.Message}";
                MessageBox.Show($"Opening '{target.Name}' from '{host.Name}' failed:{Environment.NewLine}{exception.Message}",
                    "Open hosted workflow", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The editor's workflow may have changed in any outcome, so the properties and
                // commands that depend on it are refreshed here.
                IsBusy = false;
                OnPropertyChanged(nameof(IsCurrentWorkflowHosted));
                OnPropertyChanged(nameof(CurrentWorkflowName));
                RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Replaces the hosted workflow with the version currently opened in the editor,
        /// optionally queues it. Returns <c>true</c> if the replacement succeeded.
        /// </summary>
        internal async Task<bool> UpdateAsync(IWorkflowHostController? host, HostedWorkflowInfo? target)
        {
            // The editor is captured once, so every step uses the same instance.
            var editor = EditorViewModel;

            if (host == null || editor == null || target == null)
                return false;

            var workflow = editor.GetWorkflow();

            if (workflow == null)
                return false;

            // Falls back to the hosted id when no content id is recorded. With ContentWorkflowId
            // empty and Id H, contentId is H, so an editor workflow with id H passes without a
            // prompt.
            var contentId = target.ContentWorkflowId == Guid.Empty ? target.Id : target.ContentWorkflowId;

            // A differing id does not block the update; it only requires the user's confirmation.
            if (workflow.Id != target.Id && workflow.Id != contentId)
            {
                var result = MessageBox.Show(
                    $"The editor workflow '{workflow.Name}' has a different id than the hosted workflow '{target.Name}'.{Environment.NewLine}{Environment.NewLine}Replace the content of '{target.Name}' anyway?",
                    "Update hosted workflow", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                    return false;
            }

            var success = false;

            IsBusy = true;
            editor.SetBusyState($"Updating '{target.Name}' on '{host.Name}'...");
            StatusText = "Compiling workflow...";

            try
            {
                // Tags are copied once, so compilation and upload use the same set.
                var tags = editor.Tags.ToArray();

                // Keep the nodes of the host: download the current content, so the
                // driver only replaces the compiled parts in the multipart stream.
                StatusText = $"Downloading current content of '{target.Name}'...";

                // The current content is fetched on a worker thread. Whether it is empty decides
                // between patching and a full compile.
                var hostedContent = await Task.Run(() => host.GetContent(target.Id));

                StatusText = "Compiling workflow...";

                // Lets the dispatcher render the new status text before compilation, which runs on
                // this thread.
                await Dispatcher.Yield(DispatcherPriority.Background);

                // Non-empty hosted content is patched with the editor's compiled parts; otherwise
                // a full compile is produced.
                var data = hostedContent != null && hostedContent.Length > 0
                    ? editor.GetPatchedCompiledWorkflow(hostedContent, tags)
                    : editor.GetCompiledWorkflow(true, null, tags);

                // The stopping wording depends only on IsActive from the last refresh.
                StatusText = target.IsActive
                    ? $"Stopping '{target.Name}' and uploading {data.Length / 1024.0:0.0} KB to '{host.Name}'..."
                    : $"Uploading {data.Length / 1024.0:0.0} KB to '{host.Name}'...";

                // Read on the dispatcher thread before the worker call, so the worker lambda uses
                // a local value instead of the view model property.
                var queue = QueueAfterUpdate;

                // Tags are joined with ';' for the host, so [a, b] becomes 'a;b'.
                await Task.Run(() => host.Update(target.Id, data, workflow.Name, string.Join(";", tags), queue));

                _logger.LogInformation("Hosted workflow '{Workflow}' updated on '{Host}'", target.Name, host.Name);

                StatusText = $"'{target.Name}' updated.";
                success = true;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Updating hosted workflow '{Workflow}' failed", target.Name);
                StatusText = $"Update failed: {exception.Message}";
                MessageBox.Show($"Updating '{target.Name}' on '{host.Name}' failed:{Environment.NewLine}{exception.Message}",
                    "Update hosted workflow", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The editor's busy state is reset in finally, so the editor is released even
                // after a failed compile or upload.
                IsBusy = false;
                editor.ResetBusyState();
            }

            // This non-silent refresh runs after both success and failure, before the result is
            // returned.
            await RefreshAsync();
            return success;
        }

        private void LoadOptionsFromSelection()
        {
            // Writes the backing fields directly and raises notifications afterwards, so the
            // setters' UpdateOptionChanges calls never compare half-loaded values.
            var workflow = SelectedWorkflow;

            _editScheduleBehavior = workflow?.ScheduleBehavior;
            _editCronExpression = workflow?.CronExpression;
            // With no selection, retries are 0 and the text fields are null.
            _editMaxRetries = workflow?.MaxRetries ?? 0;
            _editTags = workflow?.Tags;

            OnPropertyChanged(nameof(EditScheduleBehavior));
            OnPropertyChanged(nameof(EditCronExpression));
            OnPropertyChanged(nameof(EditMaxRetries));
            OnPropertyChanged(nameof(EditTags));
            OnPropertyChanged(nameof(IsCronSchedule));

            // The single recalculation here normally yields false. It yields true only when the
            // stored tags, or the cron expression of a Cron schedule, carry surrounding
            // whitespace, because the comparison trims the edited values.
            UpdateOptionChanges();
        }

        private void UpdateOptionChanges()
        {
            var workflow = SelectedWorkflow;

            // The behavior is compared case-insensitively. The cron expression counts only for
            // Cron schedules, so editing it under another behavior is not a change. Cron and tags
            // are compared trimmed, with null treated as empty; for example, stored tags null and
            // edited '  ' count as unchanged.
            HasOptionChanges = workflow != null && (
                !string.Equals(workflow.ScheduleBehavior, EditScheduleBehavior, StringComparison.OrdinalIgnoreCase)
                || (IsCronSchedule && !string.Equals(workflow.CronExpression ?? string.Empty, EditCronExpression?.Trim() ?? string.Empty, StringComparison.Ordinal))
                || workflow.MaxRetries != EditMaxRetries
                || !string.Equals(workflow.Tags ?? string.Empty, EditTags?.Trim() ?? string.Empty, StringComparison.Ordinal));
        }

        /// <summary>
        /// Applies the edited execution options to the selected hosted workflow.
        /// </summary>
        private async Task ApplyOptionsAsync()
        {
            var host = SelectedHost;
            var workflow = SelectedWorkflow;

            if (host == null || workflow == null)
                return;

            // All four edited values are sent, not only the changed ones; cron and tags are
            // trimmed first.
            var options = new HostedWorkflowExecutionOptions
            {
                ScheduleBehavior = EditScheduleBehavior,
                CronExpression = EditCronExpression?.Trim(),
                MaxRetries = EditMaxRetries,
                Tags = EditTags?.Trim()
            };

            IsBusy = true;
            StatusText = $"Updating execution options of '{workflow.Name}'...";

            try
            {
                await Task.Run(() => host.UpdateExecutionOptions(workflow.Id, options));

                _logger.LogInformation("Execution options of hosted workflow '{Workflow}' updated on '{Host}'", workflow.Name, host.Name);

                StatusText = workflow.IsActive
                    ? $"Options of '{workflow.Name}' updated - they apply to the next run."
                    : $"Options of '{workflow.Name}' updated.";
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Updating execution options of '{Workflow}' failed", workflow.Name);
                StatusText = $"Update failed: {exception.Message}";
                MessageBox.Show($"Updating the options of '{workflow.Name}' failed:{Environment.NewLine}{exception.Message}",
                    "Workflow Hosting", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returns before HasOptionChanges is cleared, so the edits stay pending for a
                // retry; finally still clears IsBusy.
                return;
            }
            finally
            {
                IsBusy = false;
            }

            // Cleared before the refresh, so Apply and Reset are disabled at once and the
            // refreshed instance reloads the edit fields.
            HasOptionChanges = false;
            await RefreshAsync();
        }

        private void RaiseCanExecuteChanged()
        {
            // Every command is re-evaluated together, because their predicates share IsBusy, the
            // selections, the editor and HasOptionChanges.
            RefreshCommand.RaiseCanExecuteChanged();
            ReloadHostsCommand.RaiseCanExecuteChanged();
            StartCommand.RaiseCanExecuteChanged();
            StopCommand.RaiseCanExecuteChanged();
            PauseCommand.RaiseCanExecuteChanged();
            DeleteCommand.RaiseCanExecuteChanged();
            UpdateSelectedCommand.RaiseCanExecuteChanged();
            UpdateCurrentCommand.RaiseCanExecuteChanged();
            OpenInEditorCommand.RaiseCanExecuteChanged();
            ApplyOptionsCommand.RaiseCanExecuteChanged();
            ResetOptionsCommand.RaiseCanExecuteChanged();
        }
    }
}
