/*
 * Runs a chat assistant that sends the user's prompt, preceded by a freshly built system prompt,
 * to a chat client and reads the reply as a workflow plan. SendAsync drives each turn: it appends
 * to the shared _history, calls the client, parses the plan, and then may insert it into the
 * editor, push to the host, control the hosted workflow and start or stop a local run, in that
 * order. Outcomes of push, host control and local run, plus any insert warnings, are added to
 * _history as user messages so the model sees them on the next turn. Configuration lives in one
 * mutable _settings object edited through bound properties and stored only by SaveSettings, and
 * IsBusy gates most commands.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows.Threading;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.UI.Core.Ai;
using Jalvivex.Workflows.UI.Core.Contracts.Services;
using Jalvivex.Workflows.UI.Core.Shared;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

/// <summary>
/// A small chat interface that lets the user describe a workflow in natural language.
/// The configured AI provider (<see cref="AiProviderType"/>) turns the conversation into a
/// structured workflow plan which is inserted as tasks into the currently loaded workflow.
/// </summary>
public sealed class AiAssistantViewModel : ObservableObject
{
    private readonly ILogger<AiAssistantViewModel> _logger;
    private readonly AiAssistantSettingsStore _settingsStore;
    /// <summary>
    /// These helpers are created here rather than injected; _clientFactory builds a new client for
    /// every request from a settings snapshot (see CreateRequestSettings).
    /// </summary>
    private readonly AiChatClientFactory _clientFactory = new();
    private readonly AiWorkflowCatalogBuilder _catalogBuilder = new();
    private readonly AiWorkflowPlanApplier _planApplier = new();

    /// <summary>
    /// Bound configuration properties change this object in memory at once, but it reaches the
    /// store only through SaveSettings. The API key is kept apart in _apiKey in plain form and
    /// protected again when saving or when building a request.
    /// </summary>
    private AiAssistantSettings _settings;
    private string _apiKey;
    /// <summary>
    /// Set only while SendAsync waits on the provider. Cancel signals it, and SendAsync disposes
    /// and nulls it on every exit path. The push, host and local-run steps that SendAsync starts
    /// are not given its token.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private bool _isBusy;
    private bool _isConfigurationExpanded;
    private string _prompt = string.Empty;
    private string _status = string.Empty;

    /// <summary>
    /// Conversation sent to the provider on every turn, after a new system prompt. It holds user
    /// prompts, raw assistant replies and synthetic user messages that report results. Messages
    /// holds display text separately, and Clear empties both.
    /// </summary>
    private readonly List<AiChatMessage> _history = new();

    public AiAssistantViewModel(
        ILoggerFactory loggerFactory,
        IGeneralSettingsService settingsService,
        EditorViewModel editorViewModel,
        WorkflowHostViewModel workflowHostViewModel)
    {
        _logger = loggerFactory.CreateLogger<AiAssistantViewModel>();
        _settingsStore = new AiAssistantSettingsStore(settingsService);

        EditorViewModel = editorViewModel;
        WorkflowHostViewModel = workflowHostViewModel;

        // The key is unprotected once here. The configuration pane starts expanded when the chosen
        // provider lacks the fields IsProviderConfigured checks.
        _settings = _settingsStore.Load();
        _apiKey = AiAssistantSettingsStore.UnprotectApiKey(_settings.OpenAiApiKeyProtected);
        _isConfigurationExpanded = !IsProviderConfigured();

        // The can-execute predicates read IsBusy, Prompt and entry flags. They are re-queried
        // through RaiseCommands when IsBusy changes, and one by one where a single input changes.
        SendCommand = new DelegateCommand(() => SendAsync(), () => !IsBusy && !string.IsNullOrWhiteSpace(Prompt));
        CancelCommand = new DelegateCommand(Cancel, () => IsBusy);
        ClearCommand = new DelegateCommand(Clear, () => !IsBusy);
        SaveSettingsCommand = new DelegateCommand(SaveSettings);
        LoadModelsCommand = new DelegateCommand(() => LoadModelsAsync(), () => !IsBusy);
        // Insert needs an entry that has a plan and is not yet inserted. Push needs an inserted,
        // not yet pushed entry, plus CanPushToHost.
        InsertPlanCommand = new DelegateCommand<AiChatEntryViewModel>(InsertPlan, entry => entry is { HasPlan: true, IsInserted: false } && !IsBusy);
        PushToHostCommand = new DelegateCommand<AiChatEntryViewModel>(entry => PushToHostAsync(entry), entry => entry is { HasPlan: true, IsInserted: true, IsPushed: false } && !IsBusy && CanPushToHost);

        if (WorkflowHostViewModel is not null)
        {
            // CanPushToHost depends on the host view model's state, so changes to hosting, host
            // selection or its busy flag are relayed as a CanPushToHost change and a re-query of
            // the push command.
            WorkflowHostViewModel.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName is nameof(WorkflowHostViewModel.IsCurrentWorkflowHosted) or nameof(WorkflowHostViewModel.SelectedHost) or nameof(WorkflowHostViewModel.IsBusy))
                {
                    OnPropertyChanged(nameof(CanPushToHost));
                    PushToHostCommand.RaiseCanExecuteChanged();
                }
            };
        }

        // This greeting is only added to Messages and never to _history, so the model never sees
        // it.
        Messages.Add(new AiChatEntryViewModel(AiChatRole.System, "Describe what the workflow should do. I will build it from the tasks that are available in the toolbox and insert it into the currently loaded workflow."));
    }

    /// <summary>The editor into which generated workflows are inserted.</summary>
    public EditorViewModel EditorViewModel { get; }

    /// <summary>Optional host used to optionally publish the current workflow after an AI run or after plan insertion.</summary>
    public WorkflowHostViewModel? WorkflowHostViewModel { get; }

    /// <summary>Indicates whether pushing the current workflow to a host is currently available and allowed.</summary>
    public bool CanPushToHost => _settings.AllowPushToHost && WorkflowHostViewModel is { CanPushCurrentWorkflow: true };

    /// <summary>The chat entries shown in the assistant.</summary>
    public ObservableCollection<AiChatEntryViewModel> Messages { get; } = new();

    /// <summary>Models known by the configured provider (filled by <see cref="LoadModelsAsync"/>).</summary>
    public ObservableCollection<string> AvailableModels { get; } = new();

    /// <summary>
    /// Every AiProviderType value is offered, in declaration order, for the provider selector.
    /// </summary>
    public IReadOnlyList<AiProviderType> Providers { get; } = Enum.GetValues<AiProviderType>();

    /// <summary>Common OpenAI reasoning-effort levels plus an empty entry meaning "not set".</summary>
    public IReadOnlyList<string> ReasoningEfforts { get; } = new[] { string.Empty, "low", "medium", "high" };

    public string Prompt
    {
        get => _prompt;
        set
        {
            // Whether Send is available depends on the prompt text, so the command is re-queried
            // only when SetField reports a change.
            if (SetField(ref _prompt, value))
            {
                SendCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // IsBusy appears in six of the seven command predicates, so a change re-queries all of
            // them through RaiseCommands. SaveSettingsCommand has no predicate.
            if (SetField(ref _isBusy, value))
            {
                RaiseCommands();
            }
        }
    }

    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    public bool IsConfigurationExpanded
    {
        get => _isConfigurationExpanded;
        set => SetField(ref _isConfigurationExpanded, value);
    }

    // ------------------------------------------------------------------
    // Provider & model configuration (persisted)
    // ------------------------------------------------------------------

    public AiProviderType Provider
    {
        get => _settings.Provider;
        set
        {
            // Assigning the same provider does nothing. A real switch changes which stored model
            // CurrentModel reads and whether IsReasoningModel can be true, so both are raised. The
            // model list belonged to the previous provider, so it is cleared.
            if (_settings.Provider != value)
            {
                _settings.Provider = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsOllama));
                OnPropertyChanged(nameof(IsOpenAi));
                OnPropertyChanged(nameof(CurrentModel));
                OnPropertyChanged(nameof(IsReasoningModel));
                AvailableModels.Clear();
            }
        }
    }

    public bool IsOllama => _settings.Provider == AiProviderType.Ollama;
    public bool IsOpenAi => _settings.Provider == AiProviderType.OpenAi;

    public string OllamaEndpoint
    {
        get => _settings.OllamaEndpoint;
        // The endpoint setters raise a change even when the value is the same. Nothing is
        // validated here; IsProviderConfigured only tests for non-blank text.
        set { _settings.OllamaEndpoint = value; OnPropertyChanged(); }
    }

    public string OpenAiEndpoint
    {
        get => _settings.OpenAiEndpoint;
        set { _settings.OpenAiEndpoint = value; OnPropertyChanged(); }
    }

    public string ApiKey
    {
        get => _apiKey;
        // The plain key is kept only in memory here. SaveSettings and CreateRequestSettings
        // protect it again.
        set => SetField(ref _apiKey, value);
    }

    public string CurrentModel
    {
        // One bound property covers two stored models. Any provider other than OpenAi, Ollama
        // included, reads and writes OllamaModel.
        get => IsOpenAi ? _settings.OpenAiModel : _settings.OllamaModel;
        set
        {
            if (IsOpenAi)
            {
                _settings.OpenAiModel = value;
            }
            else
            {
                _settings.OllamaModel = value;
            }
            OnPropertyChanged();
            // IsReasoningModel is derived from the OpenAi model name, so it must be re-raised
            // whenever the model changes.
            OnPropertyChanged(nameof(IsReasoningModel));
        }
    }

    public double Temperature
    {
        get => _settings.Temperature;
        // The value is clamped before storing, for example 3.5 becomes 2.0 and -1 becomes 0.0. The
        // change notification lets the bound control show the clamped value.
        set { _settings.Temperature = Math.Clamp(value, 0.0, 2.0); OnPropertyChanged(); }
    }

    public bool SendTemperature
    {
        get => _settings.SendTemperature;
        set { _settings.SendTemperature = value; OnPropertyChanged(); }
    }

    public string ReasoningEffort
    {
        get => _settings.ReasoningEffort ?? string.Empty;
        // Null is turned into an empty string in both directions, so the selector's empty entry
        // matches a setting that was never given.
        set { _settings.ReasoningEffort = value ?? string.Empty; OnPropertyChanged(); }
    }

    public int MaxOutputTokens
    {
        get => _settings.MaxOutputTokens;
        // Negative input is stored as 0, for example -5 becomes 0.
        set { _settings.MaxOutputTokens = Math.Max(0, value); OnPropertyChanged(); }
    }

    public bool ShowAllModels
    {
        get => _settings.ShowAllModels;
        set { _settings.ShowAllModels = value; OnPropertyChanged(); }
    }

    /// <summary>Whether the currently configured OpenAI model is a reasoning model.</summary>
    public bool IsReasoningModel => IsOpenAi && OpenAiChatClient.IsReasoningModel(_settings.OpenAiModel);

    public int TimeoutSeconds
    {
        get => _settings.TimeoutSeconds;
        // The timeout has a floor of 10 seconds, so 3 becomes 10. SendAsync uses this value for
        // its cancellation timeout, but LoadModelsAsync does not.
        set { _settings.TimeoutSeconds = Math.Max(10, value); OnPropertyChanged(); }
    }

    public bool IncludeCurrentWorkflow
    {
        get => _settings.IncludeCurrentWorkflow;
        set { _settings.IncludeCurrentWorkflow = value; OnPropertyChanged(); }
    }

    public bool AutoInsert
    {
        get => _settings.AutoInsert;
        set { _settings.AutoInsert = value; OnPropertyChanged(); }
    }

    public bool GroupInsertedTasks
    {
        get => _settings.GroupInsertedTasks;
        set { _settings.GroupInsertedTasks = value; OnPropertyChanged(); }
    }

    public bool AllowPushToHost
    {
        get => _settings.AllowPushToHost;
        // CanPushToHost depends on this flag, so the derived property and the push command are
        // refreshed as well.
        set { _settings.AllowPushToHost = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanPushToHost)); PushToHostCommand.RaiseCanExecuteChanged(); }
    }

    public bool AllowHostControl
    {
        get => _settings.AllowHostControl;
        // Read again each time a system prompt is built and again in ControlHostAsync, so a change
        // takes effect on the next send.
        set { _settings.AllowHostControl = value; OnPropertyChanged(); }
    }

    public bool AllowLocalRun
    {
        get => _settings.AllowLocalRun;
        // As with host control, this flag shapes the prompt text in AppendLocalRunRules and is
        // also checked by RunLocallyAsync before it acts.
        set { _settings.AllowLocalRun = value; OnPropertyChanged(); }
    }

    public INodifyCommand SendCommand { get; }
    public INodifyCommand CancelCommand { get; }
    public INodifyCommand ClearCommand { get; }
    public INodifyCommand SaveSettingsCommand { get; }
    public INodifyCommand LoadModelsCommand { get; }
    public INodifyCommand InsertPlanCommand { get; }
    public INodifyCommand PushToHostCommand { get; }

    /// <summary>
    /// Called when IsBusy changes; it re-queries each command whose predicate reads IsBusy.
    /// </summary>
    private void RaiseCommands()
    {
        SendCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
        ClearCommand.RaiseCanExecuteChanged();
        LoadModelsCommand.RaiseCanExecuteChanged();
        InsertPlanCommand.RaiseCanExecuteChanged();
        PushToHostCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Only tests that required fields are non-blank, not that anything is reachable. OpenAi needs
    /// a key and a model, and its endpoint is not checked. Any other provider needs the Ollama
    /// endpoint and model. It is used at construction to expand the configuration pane and by
    /// SendAsync as a guard.
    /// </summary>
    private bool IsProviderConfigured()
    {
        return _settings.Provider switch
        {
            AiProviderType.OpenAi => !string.IsNullOrWhiteSpace(_apiKey) && !string.IsNullOrWhiteSpace(_settings.OpenAiModel),
            _ => !string.IsNullOrWhiteSpace(_settings.OllamaEndpoint) && !string.IsNullOrWhiteSpace(_settings.OllamaModel)
        };
    }

    private void SaveSettings()
    {
        try
        {
            // The key typed in the pane is protected into _settings right before saving, so the
            // stored value matches what the user sees. Any exception is reported in Status rather
            // than thrown.
            _settings.OpenAiApiKeyProtected = AiAssistantSettingsStore.ProtectApiKey(_apiKey);
            _settingsStore.Save(_settings);
            Status = "Configuration saved.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to save AI assistant settings");
            Status = "Saving the configuration failed: " + ex.Message;
        }
    }

    /// <summary>
    /// The listing is bounded by its own fixed 30-second token. It does not use TimeoutSeconds or
    /// _cancellation, so CancelCommand does not reach it.
    /// </summary>
    private async Task LoadModelsAsync()
    {
        IsBusy = true;
        Status = "Loading models…";

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var client = _clientFactory.Create(CreateRequestSettings());
            var models = await client.ListModelsAsync(cts.Token);

            // The list is replaced only after the call succeeds, so a failed load keeps the
            // previous entries.
            AvailableModels.Clear();
            foreach (var model in models)
            {
                AvailableModels.Add(model);
            }

            // A model is chosen only when none is set. For example, a blank model and a result of
            // ["a", "b"] selects "a", written to the current provider's field.
            if (string.IsNullOrWhiteSpace(CurrentModel) && AvailableModels.Count > 0)
            {
                CurrentModel = AvailableModels[0];
            }

            Status = AvailableModels.Count == 0
                ? "The endpoint did not return any models."
                : $"{AvailableModels.Count} model(s) available.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to list AI models");
            Status = "Loading models failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds a separate copy, so the client gets a snapshot that includes a key typed but not yet
    /// saved, and later edits do not reach a client already created. Any new AiAssistantSettings
    /// property must also be copied here, or the client sees its default.
    /// </summary>
    private AiAssistantSettings CreateRequestSettings()
    {
        return new AiAssistantSettings
        {
            Provider = _settings.Provider,
            OllamaEndpoint = _settings.OllamaEndpoint,
            OllamaModel = _settings.OllamaModel,
            OpenAiEndpoint = _settings.OpenAiEndpoint,
            OpenAiModel = _settings.OpenAiModel,
            OpenAiApiKeyProtected = AiAssistantSettingsStore.ProtectApiKey(_apiKey),
            Temperature = _settings.Temperature,
            SendTemperature = _settings.SendTemperature,
            ReasoningEffort = _settings.ReasoningEffort,
            MaxOutputTokens = _settings.MaxOutputTokens,
            ShowAllModels = _settings.ShowAllModels,
            TimeoutSeconds = _settings.TimeoutSeconds,
            IncludeCurrentWorkflow = _settings.IncludeCurrentWorkflow,
            AutoInsert = _settings.AutoInsert,
            GroupInsertedTasks = _settings.GroupInsertedTasks,
            AllowPushToHost = _settings.AllowPushToHost,
            AllowHostControl = _settings.AllowHostControl,
            AllowLocalRun = _settings.AllowLocalRun
        };
    }

    /// <summary>
    /// One chat turn from prompt to reply. The steps after parsing run in a fixed order (insert,
    /// push, host control, local run), so a plan that combines them builds, deploys and starts in
    /// one send, as the system prompt promises.
    /// </summary>
    private async Task SendAsync()
    {
        var prompt = Prompt?.Trim();
        // IsBusy is checked again because the method can also be reached while a previous turn is
        // still running, and the prompt is trimmed first so spaces alone do nothing.
        if (string.IsNullOrWhiteSpace(prompt) || IsBusy)
        {
            return;
        }

        if (!IsProviderConfigured())
        {
            IsConfigurationExpanded = true;
            Status = "Please configure the AI provider first.";
            return;
        }

        // The prompt box is cleared and the user message is recorded before the request, so it
        // stays in _history even if the request fails and is resent as context next time.
        Prompt = string.Empty;
        Messages.Add(new AiChatEntryViewModel(AiChatRole.User, prompt));
        _history.Add(new AiChatMessage(AiChatRole.User, prompt));

        IsBusy = true;
        // The timeout comes from TimeoutSeconds. If the client honours the token, an expired
        // timeout ends in the same cancelled branch as a user cancel.
        _cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(_settings.TimeoutSeconds));

        IAiChatClient client;
        // Client creation has its own try because the main try/finally has not started yet, so
        // this branch repeats that cleanup by hand.
        try
        {
            client = _clientFactory.Create(CreateRequestSettings());
        }
        catch (Exception ex)
        {
            Messages.Add(new AiChatEntryViewModel(AiChatRole.System, "Provider error: " + ex.Message));
            _cancellation?.Dispose();
            _cancellation = null;
            IsBusy = false;
            return;
        }

        Status = $"Asking {client.DisplayName}…";
        try
        {
            // The system prompt is rebuilt every turn, so the catalog, current workflow,
            // permissions and host state reflect the moment of sending. It is never stored in
            // _history.
            var conversation = new List<AiChatMessage> { new AiChatMessage(AiChatRole.System, BuildSystemPrompt()) };
            conversation.AddRange(_history);

            var reply = await client.CompleteAsync(conversation, _cancellation.Token);
            // The raw reply goes into _history, not the text from DescribePlan, so the model sees
            // its own JSON on later turns.
            _history.Add(new AiChatMessage(AiChatRole.Assistant, reply));

            if (AiWorkflowPlan.TryParse(reply, out var plan, out var diagnostic))
            {
                // The plan is attached only when it has changes. Reply-only entries therefore
                // never enable the Insert or Push commands.
                var entry = new AiChatEntryViewModel(AiChatRole.Assistant, DescribePlan(plan), plan.HasChanges ? plan : null);
                Messages.Add(entry);

                // Three cases. With changes and AutoInsert, the plan is inserted now and pushed
                // only if the insert succeeded. With changes but no AutoInsert, only the
                // suggestion is noted and the user inserts and pushes by command. With no changes
                // but pushToHost, the current workflow is pushed as it is, with withoutPlan true
                // so the IsInserted check is skipped.
                if (plan.HasChanges && _settings.AutoInsert)
                {
                    InsertPlan(entry);
                    if (plan.PushToHost && entry.IsInserted)
                    {
                        await PushToHostAsync(entry, false);
                    }
                }
                else if (plan.PushToHost && plan.HasChanges)
                {
                    entry.PushResult = CanPushToHost
                        ? "The assistant suggests pushing the workflow to the host after applying the plan."
                        : "The assistant suggested a push to the host, but pushing is not allowed or no configured host is available.";
                }
                else if (plan.PushToHost)
                {
                    await PushToHostAsync(entry, true);
                }

                // Host operations follow the push, so a push plus a start action deploys and then
                // starts.
                if (plan.Host is { IsEmpty: false })
                {
                    await ControlHostAsync(entry, plan.Host);
                }

                // A run that depends on changes not yet inserted (AutoInsert off or insert failed)
                // is only suggested. For example, tasks plus run "start" with AutoInsert off
                // yields a suggestion line, not a run. Without changes, or after a successful
                // insert, it runs now.
                if (plan.HasRunRequest)
                {
                    if (plan.HasChanges && !entry.IsInserted)
                    {
                        entry.PushResult = AppendLine(entry.PushResult, "The assistant suggests to " + (plan.Run!.Trim().ToLowerInvariant()) + " the workflow locally after applying the plan.");
                    }
                    else
                    {
                        await RunLocallyAsync(entry, plan.Run);
                    }
                }

                // CountChanges feeds the status text, for example "Plan with 6 change(s)
                // received.".
                Status = plan.HasChanges ? $"Plan with {CountChanges(plan)} change(s) received." : "Reply received.";
            }
            else
            {
                // When parsing fails, the raw reply is shown with the parser's diagnostic
                // appended, and the diagnostic also becomes the status.
                Messages.Add(new AiChatEntryViewModel(AiChatRole.Assistant, reply + "\n\n(" + diagnostic + ")"));
                Status = diagnostic!;
            }
        }
        catch (OperationCanceledException)
        {
            Messages.Add(new AiChatEntryViewModel(AiChatRole.System, "Request cancelled."));
            Status = "Cancelled.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AI request failed");
            Messages.Add(new AiChatEntryViewModel(AiChatRole.System, "Request failed: " + ex.Message));
            Status = "Request failed.";
        }
        finally
        {
            // Runs on every exit from the main try, so the token source never outlives the turn
            // and IsBusy always returns to false.
            _cancellation?.Dispose();
            _cancellation = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only the send request can be cancelled. A source already disposed throws
    /// ObjectDisposedException, which is swallowed because there is nothing left to cancel.
    /// </summary>
    private void Cancel()
    {
        try
        {
            _cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Also removes the greeting from Messages. The editor, settings and any inserted tasks stay
    /// unchanged, and the command is disabled while busy.
    /// </summary>
    private void Clear()
    {
        _history.Clear();
        Messages.Clear();
        Status = string.Empty;
    }

    private void InsertPlan(AiChatEntryViewModel? entry)
    {
        // Guards against double insertion, since this is reached both from the command and from
        // SendAsync's AutoInsert path.
        if (entry is null || !entry.HasPlan || entry.IsInserted)
        {
            return;
        }

        // The editor uses Nodify which expects to be driven from the UI thread, so marshal
        // the model changes there before updating the bound view state.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Invoke is synchronous, so a caller off the UI thread waits until the insert finishes.
        // SendAsync relies on entry.IsInserted being set when this returns.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => InsertPlanCore(entry), DispatcherPriority.Normal);
            return;
        }

        InsertPlanCore(entry);
    }

    /// <summary>
    /// Applies the plan to the editor and then turns the apply result into the entry's InsertResult
    /// text, Status and, when warnings exist, a history note.
    /// </summary>
    private void InsertPlanCore(AiChatEntryViewModel entry)
    {
        try
        {
            var result = _planApplier.Apply(EditorViewModel, entry.Plan!, _settings.GroupInsertedTasks, entry.Plan!.Summary);
            // Layout runs only when nodes or connections were added, so plans that only update or
            // remove keep the user's positions.
            if (result.Success && (result.InsertedTasks > 0 || result.CreatedConnections > 0))
            {
                // Defer one pass so bindings and freshly created containers are in place.
                ScheduleAutoLayout();
            }

            var summary = new StringBuilder();
            var parts = new List<string>();
            if (result.WorkflowRenamed)
            {
                parts.Add($"renamed the workflow to '{entry.Plan.WorkflowName!.Trim()}'");
            }
            if (result.InsertedTasks > 0)
            {
                parts.Add($"inserted {result.InsertedTasks} task(s)");
            }
            if (result.CreatedConnections > 0)
            {
                parts.Add($"created {result.CreatedConnections} connection(s)");
            }
            if (result.UpdatedTasks > 0)
            {
                parts.Add($"updated {result.UpdatedTasks} task(s)");
            }
            if (result.RemovedTasks > 0)
            {
                parts.Add($"removed {result.RemovedTasks} task(s)");
            }
            if (result.RemovedConnections > 0)
            {
                parts.Add($"removed {result.RemovedConnections} connection(s)");
            }

            // Example: parts ["inserted 3 task(s)", "created 2 connection(s)"] become "Inserted 3
            // task(s), created 2 connection(s).". joined[0] is safe because this branch runs only
            // when parts is non-empty.
            if (parts.Count == 0)
            {
                summary.Append("No changes were applied.");
            }
            else
            {
                var joined = string.Join(", ", parts);
                summary.Append(char.ToUpperInvariant(joined[0])).Append(joined[1..]).Append('.');
            }

            // Each warning goes on its own bullet line below the summary sentence.
            foreach (var warning in result.Warnings)
            {
                summary.AppendLine().Append("• ").Append(warning);
            }

            entry.InsertResult = summary.ToString();
            // IsInserted follows Success even when there are warnings. A failed result leaves the
            // entry insertable again.
            entry.IsInserted = result.Success;

            if (result.Warnings.Count > 0)
            {
                // Let the model know which entities did not exist or could not be applied so the next
                // turn (if any) does not repeat the mistake.
                _history.Add(new AiChatMessage(AiChatRole.User, "The plan was applied with these problems; keep them in mind for follow-up requests:\n" + string.Join("\n", result.Warnings)));
            }

            // Status takes only the first line, the summary sentence, without the warning bullets.
            Status = entry.InsertResult.Split('\n')[0];
        }
        catch (Exception ex)
        {
            // An exception leaves IsInserted unchanged, so the Insert command stays available for
            // another try.
            _logger.LogError(ex, "Unable to insert the generated workflow plan");
            entry.InsertResult = "Insert failed: " + ex.Message;
        }

        // IsInserted may have changed, and it drives both the Insert and Push predicates.
        InsertPlanCommand.RaiseCanExecuteChanged();
        PushToHostCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Runs the editor's smart auto layout one dispatcher pass later so that the new
    /// nodes are part of the bound collections before the layout is computed.</summary>
    private void ScheduleAutoLayout()
    {
        var editor = EditorViewModel;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a WPF dispatcher the layout runs at once, outside the deferred error handling;
        // InsertPlanCore's catch handles a failure then.
        if (dispatcher is null)
        {
            editor.AutoLayoutSmart();
            return;
        }

        // ContextIdle runs after normal-priority work has been processed, so the newly added nodes
        // are in the bound collections first. The callback logs its own errors because no caller
        // is left to catch them.
        dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            try
            {
                editor.AutoLayoutSmart();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Auto layout after inserting the AI plan failed");
            }
        });
    }

    private async Task PushToHostAsync(AiChatEntryViewModel? entry, bool withoutPlan = false)
    {
        // withoutPlan skips the IsInserted requirement; commands use the default false. An entry
        // already pushed is never pushed twice.
        if (entry is null || entry.IsPushed || (!withoutPlan && !entry.IsInserted))
        {
            return;
        }

        // Each refusal overwrites PushResult with its reason and adds nothing to _history.
        if (!_settings.AllowPushToHost)
        {
            entry.PushResult = "Pushing to a workflow host is not allowed. Enable it in the assistant configuration.";
            return;
        }

        var hostViewModel = WorkflowHostViewModel;
        if (hostViewModel is null || !hostViewModel.IsHostConfigured)
        {
            entry.PushResult = "No configured workflow host available. Select and configure a host in the Workflow Hosting pane.";
            return;
        }

        // The previous busy state is restored instead of being cleared. Called from SendAsync,
        // IsBusy stays true until SendAsync's own finally.
        var wasBusy = IsBusy;
        IsBusy = true;
        Status = "Pushing workflow to '" + hostViewModel.SelectedHost?.Name + "'…";

        try
        {
            var (success, diagnostic) = await hostViewModel.PushCurrentWorkflowAsync();

            entry.IsPushed = success;
            // A null diagnostic is replaced by a generic text, so PushResult and Status are never
            // null.
            entry.PushResult = diagnostic ?? "Push did not complete.";
            Status = entry.PushResult;

            // The outcome is reported to the model, so a follow-up turn knows whether the deploy
            // happened.
            _history.Add(new AiChatMessage(AiChatRole.User,
                entry.IsPushed
                    ? "The workflow was pushed to the host '" + hostViewModel.SelectedHost?.Name + "'."
                    : "Pushing the workflow to the host did not succeed: " + entry.PushResult));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to push the workflow to the host");
            entry.PushResult = "Push failed: " + ex.Message;
            Status = entry.PushResult;
        }
        finally
        {
            IsBusy = wasBusy;
        }
    }

    /// <summary>Applies the plan's host section to the hosted counterpart of the current workflow:
    /// options first, then the requested action (start/stop/pause).</summary>
    private async Task ControlHostAsync(AiChatEntryViewModel entry, AiWorkflowHostRequest request)
    {
        // Every check or operation adds one line to results, and all lines are appended to the
        // entry together at the end.
        var results = new List<string>();

        if (!_settings.AllowHostControl)
        {
            results.Add("Controlling the workflow host is not allowed. Enable it in the assistant configuration.");
        }
        else
        {
            var hostViewModel = WorkflowHostViewModel;
            if (hostViewModel is null || !hostViewModel.IsHostConfigured)
            {
                results.Add("No configured workflow host available. Select and configure a host in the Workflow Hosting pane.");
            }
            else
            {
                var wasBusy = IsBusy;
                IsBusy = true;

                try
                {
                    var options = request.Options;
                    // Options go first, so a new schedule is in place before a start action.
                    if (options is not null && !options.IsEmpty)
                    {
                        Status = "Updating execution options on the host…";
                        var (optionsSuccess, optionsDiagnostic) = await hostViewModel.UpdateCurrentWorkflowOptionsAsync(
                            options.ScheduleBehavior, options.CronExpression, options.MaxRetries, options.Tags);
                        results.Add(optionsDiagnostic ?? (optionsSuccess ? "Options updated." : "Updating the options did not complete."));
                    }

                    if (!string.IsNullOrWhiteSpace(request.Action))
                    {
                        // Parsing ignores case after trimming, so " Start " is accepted. Delete is
                        // a valid member but is rejected on purpose to match the prompt's
                        // "deleting is impossible".
                        if (!Enum.TryParse<Jalvivex.Workflows.Contracts.Services.HostedWorkflowAction>(request.Action.Trim(), true, out var action)
                            || action == Jalvivex.Workflows.Contracts.Services.HostedWorkflowAction.Delete)
                        {
                            results.Add("Unsupported host action '" + request.Action + "'. Allowed: start, stop, pause.");
                        }
                        else
                        {
                            Status = $"Executing '{action}' on the host…";
                            var (success, diagnostic) = await hostViewModel.ExecuteOnCurrentWorkflowAsync(action);
                            results.Add(diagnostic ?? (success ? $"'{action}' executed." : $"'{action}' did not complete."));
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Host operation requested by the assistant failed");
                    results.Add("Host operation failed: " + ex.Message);
                }
                finally
                {
                    // Restores the caller's busy state, as in PushToHostAsync.
                    IsBusy = wasBusy;
                }
            }
        }

        // Results are appended under any existing push text. Status keeps its previous value when
        // results is empty.
        var diagnosticText = string.Join(Environment.NewLine, results);
        entry.PushResult = string.IsNullOrWhiteSpace(entry.PushResult)
            ? diagnosticText
            : entry.PushResult + Environment.NewLine + diagnosticText;
        Status = results.LastOrDefault() ?? Status;

        // Always reported to the model, including refusals.
        _history.Add(new AiChatMessage(AiChatRole.User, "Result of the requested host operations:\n" + diagnosticText));
    }

    private async Task RunLocallyAsync(AiChatEntryViewModel entry, string? action)
    {
        // Normalised before comparing, so "Start" and " start " both match "start".
        action = action?.Trim().ToLowerInvariant();

        string result;
        if (!_settings.AllowLocalRun)
        {
            result = "Starting/stopping the workflow locally is not allowed. Enable it in the assistant configuration.";
        }
        else if (action == "start")
        {
            // The start call is made on the UI thread, synchronously when called from elsewhere,
            // as in InsertPlan. The stop call is awaited on the current context without
            // marshalling.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            string? message = null;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => EditorViewModel.TryStartWorkflowLocally(out message));
            }
            else
            {
                EditorViewModel.TryStartWorkflowLocally(out message);
            }

            // The out message is used as the result text whether or not the start succeeded; the
            // returned bool is not read.
            result = message!;
        }
        else if (action == "stop")
        {
            var stopped = await EditorViewModel.TryStopWorkflowLocallyAsync();
            result = stopped ? "The local workflow run was stopped." : "The workflow is not running locally.";
        }
        else
        {
            // The message shows the normalised action, for example "Run" appears as "run".
            result = "Unsupported local run action '" + action + "'. Allowed: start, stop.";
        }

        entry.PushResult = AppendLine(entry.PushResult, result);
        Status = result;
        _history.Add(new AiChatMessage(AiChatRole.User, "Result of the requested local run operation:\n" + result));
    }

    /// <summary>
    /// Example: (null, "x") gives "x"; ("a", "x") gives "a", then Environment.NewLine, then "x".
    /// </summary>
    private static string AppendLine(string? existing, string text)
        => string.IsNullOrWhiteSpace(existing) ? text : existing + Environment.NewLine + text;

    /// <summary>
    /// Builds the chat text for a parsed plan in a fixed order: question, summary, rename, new
    /// tasks and connections, updates, removals, host, run. Sections are separated by blank lines,
    /// and an empty plan gives "(no content)".
    /// </summary>
    private static string DescribePlan(AiWorkflowPlan plan)
    {
        var builder = new StringBuilder();

        if (!string.IsNullOrWhiteSpace(plan.Question))
        {
            builder.AppendLine(plan.Question.Trim());
        }

        if (!string.IsNullOrWhiteSpace(plan.Summary))
        {
            builder.AppendLine(plan.Summary.Trim());
        }

        if (plan.HasWorkflowRename)
        {
            builder.AppendLine();
            builder.AppendLine($"Rename workflow to: {plan.WorkflowName!.Trim()}");
        }

        if (plan.HasTasks)
        {
            builder.AppendLine();
            builder.AppendLine($"Proposed tasks ({plan.Tasks!.Count}):");
            foreach (var task in plan.Tasks!)
            {
                // The last dot segment is shown as the type, so "A.B.HttpTask" shows "HttpTask". A
                // null type shows "?", and a missing name falls back to that type.
                var typeName = task.Type?.Split('.').LastOrDefault() ?? "?";
                builder.Append("• ").Append(task.Id).Append(": ").Append(task.Name ?? typeName).Append(" [").Append(typeName).Append(']');

                if (task.Properties is { Count: > 0 })
                {
                    builder.Append(" – ").Append(string.Join(", ", task.Properties.Select(p => p.Key + " = " + Truncate(p.Value?.ToString()))));
                }

                builder.AppendLine();
            }

            // With new tasks, the connections follow the task list without a heading. The format
            // is "t1 (Then) → t2", or "t1 → t2" without an output.
            if (plan.Connections is { Count: > 0 })
            {
                builder.AppendLine(string.Join(", ", plan.Connections!.Select(c => string.IsNullOrWhiteSpace(c.Output) ? $"{c.From} → {c.To}" : $"{c.From} ({c.Output}) → {c.To}")));
            }
        }
        else if (plan.Connections is { Count: > 0 })
        {
            builder.AppendLine();
            builder.AppendLine("New connections: " + string.Join(", ", plan.Connections!.Select(c => string.IsNullOrWhiteSpace(c.Output) ? $"{c.From} → {c.To}" : $"{c.From} ({c.Output}) → {c.To}")));
        }

        if (plan.HasUpdates)
        {
            builder.AppendLine();
            builder.AppendLine($"Changes to existing tasks ({plan.Updates!.Count}):");
            foreach (var update in plan.Updates!)
            {
                // Only the fields that carry values are listed. Property values are shortened by
                // Truncate.
                builder.Append("• ").Append(update.Target);

                var changes = new List<string>();
                if (!string.IsNullOrWhiteSpace(update.Name)) changes.Add("name = " + update.Name);
                if (!string.IsNullOrWhiteSpace(update.OutputVariable)) changes.Add("outputVariable = " + update.OutputVariable);
                if (!string.IsNullOrWhiteSpace(update.InputVariable)) changes.Add("inputVariable = " + update.InputVariable);
                if (update.Properties is { Count: > 0 }) changes.AddRange(update.Properties.Select(p => p.Key + " = " + Truncate(p.Value?.ToString())));
                if (changes.Count > 0)
                {
                    builder.Append(" – ").Append(string.Join(", ", changes));
                }

                builder.AppendLine();
            }
        }

        if (plan.RemoveTasks is { Count: > 0 })
        {
            builder.AppendLine();
            builder.AppendLine("Tasks to remove: " + string.Join(", ", plan.RemoveTasks));
        }

        if (plan.RemoveConnections is { Count: > 0 })
        {
            builder.AppendLine();
            builder.AppendLine("Connections to remove: " + string.Join(", ", plan.RemoveConnections.Select(c => string.IsNullOrWhiteSpace(c.Output) ? $"{c.From} → {c.To}" : $"{c.From} ({c.Output}) → {c.To}")));
        }

        if (plan.Host is { IsEmpty: false })
        {
            builder.AppendLine();
            var hostParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(plan.Host.Action)) hostParts.Add("action = " + plan.Host.Action);
            if (plan.Host.Options is { IsEmpty: false } options)
            {
                if (!string.IsNullOrWhiteSpace(options.ScheduleBehavior)) hostParts.Add("scheduleBehavior = " + options.ScheduleBehavior);
                if (!string.IsNullOrWhiteSpace(options.CronExpression)) hostParts.Add("cronExpression = " + options.CronExpression);
                // MaxRetries is tested only for null, so an explicit 0 is still shown.
                if (options.MaxRetries != null) hostParts.Add($"maxRetries = {options.MaxRetries}");
                if (options.Tags != null) hostParts.Add("tags = " + options.Tags);
            }

            builder.AppendLine("Host operations: " + string.Join(", ", hostParts));
        }

        if (plan.HasRunRequest)
        {
            builder.AppendLine();
            builder.AppendLine($"Local run: {plan.Run!.Trim()}");
        }

        // TrimEnd drops the trailing newline left by the last AppendLine.
        return builder.Length == 0 ? "(no content)" : builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Counts list entries plus one for a rename. Push, host and run requests are not counted.
    /// Example: 3 tasks, 2 connections and a rename give 6.
    /// </summary>
    private static int CountChanges(AiWorkflowPlan plan)
    {
        return (plan.Tasks?.Count ?? 0)
            + (plan.Connections?.Count ?? 0)
            + (plan.Updates?.Count ?? 0)
            + (plan.RemoveTasks?.Count ?? 0)
            + (plan.RemoveConnections?.Count ?? 0)
            + (plan.HasWorkflowRename ? 1 : 0);
    }

    /// <summary>
    /// Null or empty becomes a pair of quotes so blank values stay visible. Line breaks become
    /// spaces, and text longer than 60 characters is cut to 57 plus "…", 58 characters in all.
    /// </summary>
    private static string? Truncate(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "\"\"";
        }

        text = text.Replace("\r", " ").Replace("\n", " ");
        return text.Length <= 60 ? text : text[..57] + "…";
    }

    /// <summary>
    /// Rebuilt for every send from the current settings, editor and host state: the fixed schema
    /// and rules, the permission-dependent rules, the task catalog and, optionally, the current
    /// workflow.
    /// </summary>
    private string BuildSystemPrompt()
    {
        var builder = new StringBuilder();

        builder.AppendLine("You are the workflow assistant of the Jalvivex Workflows visual designer.");
        builder.AppendLine("Your job: turn the user's requirement into a workflow built ONLY from the tasks listed in the catalog below, or modify the currently loaded workflow when the user asks for changes.");
        builder.AppendLine("Always answer with a single JSON object and nothing else. Schema:");
        // This is a verbatim string, so each doubled quote reaches the model as a single quote
        // character.
        builder.AppendLine(@"{
  ""summary"": ""one or two sentences describing the generated flow or the changes"",
  ""question"": ""only if you truly cannot proceed without more information, otherwise omit"",
  ""pushToHost"": false,
  ""workflowName"": ""<optional new name of the workflow itself, omit to keep>"",
  ""host"": { ""action"": ""<start|stop|pause, optional>"", ""options"": { ""scheduleBehavior"": ""<optional>"", ""cronExpression"": ""<optional>"", ""maxRetries"": 0, ""tags"": ""<optional>"" } },
  ""run"": ""<start|stop, optional: run/stop the workflow locally in the designer>"",
  ""entry"": ""id of the first new task"",
  ""tasks"": [
    { ""id"": ""t1"", ""type"": ""<full type name from the catalog>"", ""name"": ""<short descriptive display name>"",
      ""outputVariable"": ""<optional variable name the task stores its result in>"",
      ""inputVariable"": ""<optional variable name the task reads its input from>"",
      ""properties"": { ""<PropertyName>"": ""<value>"" } }
  ],
  ""connections"": [
    { ""from"": ""t1"", ""output"": ""<output title, optional>"", ""to"": ""t2"" }
  ],
  ""updates"": [
    { ""target"": ""existing:<identifier>"", ""name"": ""<optional new name>"",
      ""outputVariable"": ""<optional>"", ""inputVariable"": ""<optional>"",
      ""properties"": { ""<PropertyName>"": ""<new value>"" } }
  ],
  ""removeTasks"": [ ""existing:<identifier>"" ],
  ""removeConnections"": [ { ""from"": ""existing:<identifier>"", ""output"": ""<optional>"", ""to"": ""existing:<identifier>"" } ]
}");
        builder.AppendLine();
        builder.AppendLine("Rules:");
        builder.AppendLine("- Use only task types and property names that appear in the catalog. Prefer the full type name.");
        builder.AppendLine("- Every string property is expression-capable: plain text is used literally; a value starting with '=' is evaluated as a C# expression (e.g. \"=DateTime.Now.ToString(\\\"yyyy-MM-dd\\\")\", \"=myVar + 1\"). Variables defined via outputVariable can be referenced by name inside expressions.");
        builder.AppendLine("- Each task has exactly one input that accepts a single incoming connection. A task may fan out to several targets. To join several flows into one, use a Merge task.");
        builder.AppendLine("- Scope tasks (ForEach, Loop, Scope, TryCatch) have two outputs: the first (Iteration/Scope/Try) starts the child branch that runs inside the scope, the second (Conclusion) continues after the scope. Child tasks MUST be connected to the first output. Decision tasks use the Then/Else outputs.");
        builder.AppendLine("- Keep the flow minimal and meaningful; give tasks short descriptive names; set the properties that are required for the task to work.");
        builder.AppendLine("- ALWAYS prefer the specialised domain task from the catalog (e.g. Selenium*, Http*, File*, Mail*) over generic scripting tasks such as ExecuteScriptTask. Use ExecuteScriptTask only when no catalog task covers the requirement, and say so in 'summary'. Read the 'use when' and 'example' lines of each task to pick the right one.");
        builder.AppendLine("- Browser automation: every Selenium* task (except SeleniumEdgeScopeTask and SeleniumEdgeDriverDownloaderTask) needs a SeleniumDriverContext and therefore MUST be connected (directly or via a chain) to the 'Scope' output of a SeleniumEdgeScopeTask. Typical chain: SeleniumEdgeScopeTask -Scope-> SeleniumNavigateToTask -> SeleniumSendTextTask -> SeleniumClickElementTask/SeleniumClickButtonTask. Reuse an existing SeleniumEdgeScopeTask of the current workflow instead of creating a second one.");
        builder.AppendLine("- The id 'start' refers to the workflow Start node. Existing nodes of the loaded workflow can be referenced with their id 'existing:<identifier>' (or their unique name) in connections, updates and removals. Never recreate existing nodes.");
        builder.AppendLine("- To change the existing workflow use 'updates' (rename, set properties/variables of an existing task), 'removeTasks' (removes the task and all its connections) and 'removeConnections'. Only list the properties that actually change. Removals and updates are applied before new tasks/connections, so you can e.g. remove a connection and insert a new task in between within the same plan. The Start node can neither be updated nor removed.");
        builder.AppendLine("- Omit 'tasks', 'updates', 'removeTasks', 'removeConnections', 'workflowName', 'host' and 'run' (or leave them empty) when they are not needed.");
        builder.AppendLine("- Triggers (see trigger catalog) start the workflow. Create them via 'tasks' with their type; they have no input and are connected to 'start' automatically (or explicitly with { \"from\": \"<trigger id>\", \"to\": \"start\" }). Never connect anything else to 'start' and never use a trigger as 'entry'. When the user asks for a schedule (e.g. 'every 5 seconds' -> TimedTrigger with Interval = 5000, 'when a file changes' -> FileTrigger, cron -> CronTrigger), prefer to change the existing trigger via 'updates' or replace it with 'removeTasks' + a new trigger instead of adding a second one, unless the user wants several triggers.");
        builder.AppendLine("- Use 'workflowName' only when the user asks to rename the workflow itself (not a task).");
        builder.AppendLine("- If the entry task is not connected to anything, it is attached to the Start node (or the selected node) automatically.");
        builder.AppendLine("- When the user asks something that does not require changes (a question, a clarification), answer in 'summary' and return no tasks, updates or removals.");
        // These rules depend on the current settings and host state. The same flags are checked
        // again when a plan is executed, so a model that ignores them is still refused.
        AppendHostRules(builder);
        AppendLocalRunRules(builder);
        builder.AppendLine();
        builder.AppendLine("## Task catalog");
        builder.AppendLine(_catalogBuilder.BuildTaskCatalog(EditorViewModel));

        // Only when enabled does the model see the loaded workflow, its name and the selected
        // node; otherwise it can reference only the Start node.
        if (_settings.IncludeCurrentWorkflow)
        {
            builder.AppendLine("## Current workflow");
            var workflowName = EditorViewModel.GetWorkflow()?.Name;
            if (!string.IsNullOrWhiteSpace(workflowName))
            {
                builder.AppendLine($"workflow name: {workflowName}");
            }
            builder.AppendLine(_catalogBuilder.BuildCurrentWorkflowSummary(EditorViewModel));

            // A group node is excluded even when it has a task instance, so the model is told
            // about a selection only for a plain task node.
            if (EditorViewModel.SelectedNode is { TaskInstance: { } } selectedNode and not NodeGroupViewModel)
            {
                builder.AppendLine($"The user currently has the node '{selectedNode.TaskInstance!.Name}' selected; new flows are attached there when no connection is given.");
            }
        }

        return builder.ToString();
    }

    private void AppendLocalRunRules(StringBuilder builder)
    {
        if (!_settings.AllowLocalRun)
        {
            builder.AppendLine("- Starting/stopping the workflow locally in the designer is NOT available. Never emit 'run'. If the user asks for it, explain in 'summary' that local run control is disabled in the assistant configuration.");
            return;
        }

        // The running state is a snapshot taken when the prompt is built.
        builder.AppendLine($"- You may start or stop the workflow locally in the designer via 'run' (start|stop) ONLY when the user explicitly asks to run/start/test or stop it locally (not on the host). The workflow is currently {(EditorViewModel.IsExecutingLocally ? "RUNNING" : "NOT running")} locally. Plan changes are applied before 'run', so a plan plus 'run' = 'start' builds and runs in one step.");
    }

    private void AppendHostRules(StringBuilder builder)
    {
        var hostViewModel = WorkflowHostViewModel;
        // Without a host view model this is false, so push and host control are both reported as
        // unavailable.
        var hostConfigured = hostViewModel?.IsHostConfigured == true;

        // Push is offered only when both the setting and a configured host allow it. Whether the
        // workflow is already hosted is told separately, because a push works only for hosted
        // workflows.
        if (!_settings.AllowPushToHost || !hostConfigured)
        {
            builder.AppendLine("- Pushing/deploying to a workflow host is NOT available. Always set 'pushToHost' to false. If the user asks to deploy, explain in 'summary' that pushing is disabled or no host is configured.");
        }
        else
        {
            builder.AppendLine($"- A workflow host '{hostViewModel!.SelectedHost?.Name}' is configured. Set 'pushToHost' to true ONLY when the user explicitly asks to deploy/publish/push the workflow to the host. Never set it on your own initiative.");
            builder.AppendLine(hostViewModel.IsCurrentWorkflowHosted
                ? "- The current workflow is already hosted as '" + hostViewModel.CurrentWorkflowName + "'; a push replaces its hosted content in place."
                : "- The current workflow is not hosted yet. A push is only possible for already hosted workflows; tell the user to publish it once via the publish dialog if they ask to deploy.");
        }

        // Host control needs its own setting and a configured host. The method returns early here,
        // so no behaviour or state lines follow.
        if (!_settings.AllowHostControl || !hostConfigured)
        {
            builder.AppendLine("- Controlling the hosted workflow (start/stop/pause, execution options) is NOT available. Never emit 'host'. If the user asks for it, explain in 'summary' that host control is disabled or no host is configured.");
            return;
        }

        builder.AppendLine("- You may control the hosted counterpart of the current workflow via 'host' ONLY when the user explicitly asks for it: 'action' is one of start, stop, pause (deleting is impossible); 'options' changes execution options and only the listed members are changed. Pushing happens before host operations, so 'pushToHost' plus 'host.action' = 'start' deploys and starts in one step.");

        var behaviors = hostViewModel!.ScheduleBehaviors;
        // An empty behaviour list tells the model never to send options.
        builder.AppendLine(behaviors.Count > 0
            ? "- Supported schedule behaviors: " + string.Join(", ", behaviors) + ". 'cronExpression' is only relevant for Cron."
            : "- The host does not support changing execution options; never emit 'host.options'.");

        var hosted = hostViewModel.CurrentHostedWorkflow;
        // The hosted workflow's current status and options are included when known, so the model
        // can judge whether a start or option change is needed.
        if (hosted != null)
        {
            builder.AppendLine($"- Hosted state: status = {hosted.Status}, active = {hosted.IsActive}, scheduleBehavior = {hosted.ScheduleBehavior}, cronExpression = {hosted.CronExpression}, maxRetries = {hosted.MaxRetries}, tags = {hosted.Tags}.");
        }
    }
}
