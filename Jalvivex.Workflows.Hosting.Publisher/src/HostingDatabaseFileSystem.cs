/*
 * Presents a SQL Server hosting database both as a folder-less virtual file system of compiled
 * workflows and as a controller for the workflows and scheduler nodes stored there. The option
 * objects hold the connection and publish settings. BuildConnectionString reads them, and each
 * operation creates a fresh repository from their current values, so an edited option takes effect
 * on the next call. GetItems, Save and most controller methods run Validate first: GetItems then
 * returns nothing, while the others throw. Save turns a leaf and its bytes into a workflow row,
 * and the controller methods read, change the status of, or replace content in those rows. The
 * ExecutingStates and ErrorStates sets decide which actions are allowed.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Jalvivex.Workflows.Contracts.Services;
using Jalvivex.Workflows.Hosting.Contracts.Data;
using Jalvivex.Workflows.Hosting.Contracts.Enums;
using Microsoft.Data.SqlClient;

namespace Jalvivex.Workflows.Hosting.Publisher;

/// <summary>
/// An <see cref="IConfigurableVirtualFileSystem"/> that publishes compiled JALVIVEX
/// workflows (*.awfc files) into the JALVIVEX Workflows hosting database so the
/// scheduler service executes them.
/// </summary>
public sealed class HostingDatabaseFileSystem : IConfigurableVirtualFileSystem, IWorkflowHostController
{
    /// <summary>File extension of compiled workflows.</summary>
    public const string FileExtension = ".awfc";

    /// <summary>
    /// Display strings of the authentication choice; UsesSqlAuthentication compares the option
    /// value to the second one.
    /// </summary>
    private const string AuthenticationWindows = "Windows (Integrated)";
    private const string AuthenticationSql = "SQL Server Login";

    private const string GroupDatabase = "Database";
    private const string GroupExecution = "Execution";
    private const string GroupBehavior = "Behavior";

    /// <summary>
    /// Connection settings read by BuildConnectionString; of all twelve options, only _password is
    /// not marked persisted.
    /// </summary>
    private readonly VirtualFileSystemOption _server;
    private readonly VirtualFileSystemOption _database;
    private readonly VirtualFileSystemOption _authentication;
    private readonly VirtualFileSystemOption _userName;
    private readonly VirtualFileSystemOption _password;
    private readonly VirtualFileSystemOption _trustServerCertificate;

    /// <summary>
    /// Execution settings copied into each workflow row by Save.
    /// </summary>
    private readonly VirtualFileSystemOption _scheduleBehavior;
    private readonly VirtualFileSystemOption _cronExpression;
    private readonly VirtualFileSystemOption _maxRetries;
    private readonly VirtualFileSystemOption _tags;

    /// <summary>
    /// _activate decides between status New and Paused; _overwrite is passed to Upsert and also
    /// turns on Save's running-state check.
    /// </summary>
    private readonly VirtualFileSystemOption _activate;
    private readonly VirtualFileSystemOption _overwrite;

    public HostingDatabaseFileSystem()
    {
        _server = new VirtualFileSystemOption("server", "Server", VirtualFileSystemOptionType.Text)
        {
            Group = GroupDatabase,
            IsRequired = true,
            IsPersisted = true,
            Description = "SQL Server instance hosting the JALVIVEX Workflows database, e.g. 'myserver' or 'myserver\\instance,1433'."
        };
        _database = new VirtualFileSystemOption("database", GroupDatabase, VirtualFileSystemOptionType.Text)
        {
            Group = GroupDatabase,
            IsRequired = true,
            IsPersisted = true,
            Value = "svc.auroraworkflows"
        };
        // Its value decides whether the connection uses integrated security and whether the user
        // name and password options are enabled.
        _authentication = new VirtualFileSystemOption("authentication", "Authentication", VirtualFileSystemOptionType.Choice)
        {
            Group = GroupDatabase,
            IsPersisted = true,
            Choices = [AuthenticationWindows, AuthenticationSql],
            Value = AuthenticationWindows
        };
        _userName = new VirtualFileSystemOption("userName", "User name", VirtualFileSystemOptionType.Text)
        {
            Group = GroupDatabase,
            IsPersisted = true
        };
        // Used only for SQL Server authentication, where a null value becomes an empty password.
        _password = new VirtualFileSystemOption("password", "Password", VirtualFileSystemOptionType.Password)
        {
            Group = GroupDatabase,
            Description = "The password is not stored between sessions."
        };
        _trustServerCertificate = new VirtualFileSystemOption("trustServerCertificate", "Trust server certificate", VirtualFileSystemOptionType.Boolean)
        {
            Group = GroupDatabase,
            IsPersisted = true,
            Value = bool.TrueString,
            Description = "Accept the server certificate without validation (encrypted connection)."
        };

        // Default is left out of the choices; GetScheduleBehavior passes Single as the fallback to
        // GetEnum.
        _scheduleBehavior = new VirtualFileSystemOption("scheduleBehavior", "Schedule", VirtualFileSystemOptionType.Choice)
        {
            Group = GroupExecution,
            IsPersisted = true,
            Choices = Enum.GetNames<ScheduleBehavior>().Where(x => x != nameof(ScheduleBehavior.Default)).ToArray(),
            Value = nameof(ScheduleBehavior.Single),
            Description = "Single: run once. Multiple: may run on several nodes. Repeating: re-queued after each run. Cron: run on a cron schedule."
        };
        _cronExpression = new VirtualFileSystemOption("cronExpression", "Cron expression", VirtualFileSystemOptionType.Text)
        {
            Group = GroupExecution,
            IsPersisted = true,
            Description = "e.g. '0 */5 * * * *' (only used for schedule 'Cron')."
        };
        // Kept as text; Validate rejects anything that is not an integer of at least zero, so
        // "-1", "abc" and a blank value all produce a message.
        _maxRetries = new VirtualFileSystemOption("maxRetries", "Max. retries", VirtualFileSystemOptionType.Integer)
        {
            Group = GroupExecution,
            IsPersisted = true,
            Value = "0",
            Description = "Number of automatic re-runs after an error (0 = none)."
        };
        // Save merges these with the leaf's "workflow.tags" metadata through MergeTags.
        _tags = new VirtualFileSystemOption("tags", "Required node tags", VirtualFileSystemOptionType.Text)
        {
            Group = GroupExecution,
            IsPersisted = true,
            Description = "Tag-based balancing: only scheduler nodes providing all of these tags (separated by ';' or ',') run the workflow, e.g. 'windows;gpu'. Leave empty for any node."
        };

        _activate = new VirtualFileSystemOption("activate", "Queue for execution", VirtualFileSystemOptionType.Boolean)
        {
            Group = GroupBehavior,
            IsPersisted = true,
            Value = bool.TrueString,
            Description = "Publish with status 'New' so the scheduler starts it right away; otherwise it is stored as 'Paused'."
        };
        _overwrite = new VirtualFileSystemOption("overwrite", "Replace existing", VirtualFileSystemOptionType.Boolean)
        {
            Group = GroupBehavior,
            IsPersisted = true,
            Value = bool.TrueString,
            Description = "Replace a workflow with the same id and reset its runtime state."
        };

        Options =
        [
            _server, _database, _authentication, _userName, _password, _trustServerCertificate,
            _scheduleBehavior, _cronExpression, _maxRetries, _tags,
            _activate, _overwrite
        ];

        // Only these two options change which other options are enabled. The call below sets the
        // initial state: with Windows authentication and Single, the user name, password and cron
        // fields start disabled.
        _authentication.PropertyChanged += OptionChanged;
        _scheduleBehavior.PropertyChanged += OptionChanged;
        UpdateDependentOptions();

        // Reacts only to Value changes, so updating IsEnabled or other properties does not run the
        // update again.
        void OptionChanged(object? _, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(VirtualFileSystemOption.Value))
                UpdateDependentOptions();
        }
    }

    public string Name { get; } = "Hosting Database";
    public string Description { get; } = "Stores the workflow in the JALVIVEX hosting database so the scheduler service executes it.";
    public VirtualFileSystemType Type { get; } = VirtualFileSystemType.Service;
    public object? Tag { get; set; }

    public IReadOnlyList<IVirtualFileSystemOption> Options { get; }
    public bool CanTest { get; } = true;

    /// <summary>Supported schedule behaviors for the publish dialog.</summary>
    public IReadOnlyList<string> ScheduleBehaviors { get; } = Enum.GetNames<ScheduleBehavior>()
        .Where(x => x != nameof(ScheduleBehavior.Default)).ToArray();

    /// <summary>
    /// Yields one message per broken setting and checks option values only, without touching the
    /// database; no messages means valid. Callers that use Any() stop at the first message.
    /// </summary>
    public IEnumerable<string> Validate()
    {
        if (string.IsNullOrWhiteSpace(_server.Value))
            yield return "A database server is required.";
        if (string.IsNullOrWhiteSpace(_database.Value))
            yield return "A database name is required.";
        if (UsesSqlAuthentication && string.IsNullOrWhiteSpace(_userName.Value))
            yield return "A user name is required for SQL Server authentication.";
        if (GetScheduleBehavior() == ScheduleBehavior.Cron && string.IsNullOrWhiteSpace(_cronExpression.Value))
            yield return "A cron expression is required for schedule 'Cron'.";
        // TryParse fails on null or empty text, so a cleared field is reported as well.
        if (!int.TryParse(_maxRetries.Value, out var maxRetries) || maxRetries < 0)
            yield return "Max. retries must be a non-negative number.";
    }

    /// <summary>
    /// Runs without Validate. The note about 30 seconds matches the window GetNodes uses to mark a
    /// node online.
    /// </summary>
    public string Test()
    {
        var (server, database, workflows, nodes) = CreateRepository().Test();
        return $"Connected to '{database}' on '{server}'.{Environment.NewLine}{Environment.NewLine}" +
            $"Workflows: {workflows}{Environment.NewLine}Active schedulers: {nodes}" +
            (nodes == 0 ? Environment.NewLine + Environment.NewLine + "Note: no scheduler reported within the last 30 seconds - published workflows will wait until one is running." : string.Empty);
    }

    /// <summary>
    /// Every workflow is listed directly under this root, since folders are not supported.
    /// </summary>
    public IVirtualFileSystemNode GetRootNode() => new HostingDatabaseNode { Name = "Workflows", ResourceIdentifier = string.Empty };
    public IVirtualFileSystem GetInstance(IServiceProvider serviceProvider) => this;

    public IEnumerable<IVirtualFileSystemItem> GetItems(string resourceIdentifier, bool recursive = true, string pattern = "*.*")
    {
        // Invalid settings give an empty listing instead of an exception.
        if (Validate().Any())
            return [];

        // Converts the glob to a regex: Escape turns '*' into "\*" and '?' into "\?", which are
        // then replaced by ".*" and ".". For example, "*.awfc" becomes "^.*\.awfc$", and a null
        // pattern becomes "^.*$", which matches everything, ignoring case.
        var matcher = new Regex("^" + Regex.Escape(pattern ?? "*").Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
        // Leaf names are the workflow name, or its id, plus ".awfc". The metadata keys are the
        // ones GetWorkflowId and GetWorkflowName check first. The filter tests the name both with
        // and without the extension, so the pattern "Report" matches "Report.awfc".
        return CreateRepository().GetWorkflows().Select(x => new HostingDatabaseLeaf
            {
                Name = $"{x.Name ?? x.Id.ToString()}{FileExtension}",
                ResourceIdentifier = x.Id.ToString(),
                Metadata = { ["workflow.id"] = x.Id.ToString(), ["workflow.name"] = x.Name, ["workflow.status"] = x.Status.ToString() }
            }).Where(x => matcher.IsMatch(x.Name) || matcher.IsMatch(Path.GetFileNameWithoutExtension(x.Name))).ToList<IVirtualFileSystemItem>();
    }

    /// <summary>
    /// Runs without Validate; the id comes from metadata or from the resource identifier.
    /// </summary>
    public byte[] Read(IVirtualFileSystemLeaf leaf) => CreateRepository().GetContent(GetWorkflowId(leaf));

    public void Save(IVirtualFileSystemLeaf leaf, byte[] data)
    {
        // All messages are joined into one exception, so nothing is written unless every setting
        // is valid.
        var invalid = Validate().ToList();
        if (invalid.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, invalid));

        var workflowId = GetWorkflowId(leaf);
        var name = GetWorkflowName(leaf);
        var scheduleBehavior = GetScheduleBehavior();
        // If the key is missing, nodeTags stays null, and MergeTags skips null sources.
        leaf.Metadata.TryGetValue("workflow.tags", out var nodeTags);
        // For example, leaf tags "windows, gpu" and option "GPU;linux" give "windows;gpu;linux";
        // the first spelling of a duplicate is kept.
        var tags = MergeTags(nodeTags, _tags.Value);
        // The id embedded in the compiled bytes is preferred; if it cannot be read, the row id is
        // used.
        var contentWorkflowId = CompiledWorkflowReader.TryReadWorkflowId(data) ?? workflowId;

        // A cron expression is stored only for schedule Cron, trimmed; for the other schedules the
        // column gets null.
        var workflow = new WorkflowEntity
        {
            Id = workflowId,
            Name = name,
            Content = data,
            ContentWorkflowId = contentWorkflowId,
            ScheduleBehavior = scheduleBehavior,
            CronExpression = scheduleBehavior == ScheduleBehavior.Cron ? _cronExpression.Value?.Trim() : null,
            Status = _activate.GetBoolean(true) ? WorkflowStatus.New : WorkflowStatus.Paused,
            Tags = tags,
            MaxRetries = _maxRetries.GetInt32(0),
            CreatedById = GetCurrentUserId()
        };

        // One repository serves the checks and the write below.
        var repository = CreateRepository();
        var overwrite = _overwrite.GetBoolean(true);

        // The unique index on ContentWorkflowId would fail on an INSERT, so a colliding
        // publish would report "Error saving the file." without the cause - report it explicitly.
        var collisions = repository.FindByContentWorkflowId(contentWorkflowId).Where(x => x.Id != workflowId).ToList();
        // Rows with the same Id are excluded, so republishing a workflow onto its own row passes;
        // only a different row that holds the same content id blocks the publish.
        if (collisions.Count > 0)
        {
            // Lists each blocking row as name or id, then id and status.
            var hosted = string.Join(", ", collisions.Select(x => $"'{x.Name ?? x.Id.ToString()}' ({x.Id}, {x.Status})"));
            throw new InvalidOperationException(
                $"The workflow '{name}' ({contentWorkflowId}) is already hosted as {hosted}. " +
                "Use 'Update' on the hosted workflow instead of publishing it again, or delete the existing entry first.");
        }

        // The running-state check applies only when overwriting. A null status (not hosted yet)
        // matches none of the listed states and passes.
        if (overwrite)
        {
            var current = repository.GetStatus(workflowId);
            // These are ExecutingStates without ForceCancelling and Forcing.
            if (current is WorkflowStatus.InActivation or WorkflowStatus.Active or WorkflowStatus.ReInitiated or WorkflowStatus.InIdle or WorkflowStatus.UpgradeAvailable or WorkflowStatus.Upgrading)
                throw new InvalidOperationException(
                    $"Workflow '{name}' is currently in state '{current}' on the hosting engine. Stop it before publishing a new version.");
        }

        repository.Upsert(workflow, overwrite);
    }

    /// <summary>
    /// Unlike the controller's Delete action, this does not validate settings or check the status.
    /// </summary>
    public void Delete(IVirtualFileSystemLeaf leaf) => CreateRepository().Delete(GetWorkflowId(leaf));

    /// <summary>
    /// Both folder operations throw, so the tree stays a flat list under the root.
    /// </summary>
    public IVirtualFileSystemNode CreateNode(string name, IVirtualFileSystemNode? parent = null) => throw new NotSupportedException("The hosting database does not support folders.");
    public void DeleteNode(IVirtualFileSystemNode node) => throw new NotSupportedException("The hosting database does not support folders.");

    #region IWorkflowHostController (management views)

    /// <summary>States in which the scheduler is actively handling the workflow.</summary>
    private static readonly HashSet<WorkflowStatus> ExecutingStates =
    [
        WorkflowStatus.InActivation, WorkflowStatus.Active, WorkflowStatus.ReInitiated, WorkflowStatus.InIdle,
        WorkflowStatus.UpgradeAvailable, WorkflowStatus.Upgrading, WorkflowStatus.ForceCancelling, WorkflowStatus.Forcing
    ];

    /// <summary>States in which the workflow errored.</summary>
    private static readonly HashSet<WorkflowStatus> ErrorStates =
    [
        WorkflowStatus.FaultedByError, WorkflowStatus.ForceCancelledByError, WorkflowStatus.ForcedByError,
        WorkflowStatus.PerformanceEvaluationFailed, WorkflowStatus.HealthCheckFailed
    ];

    IReadOnlyList<HostedWorkflowInfo> IWorkflowHostController.GetWorkflows()
    {
        EnsureValid();
        return CreateRepository().GetWorkflowDetails().Select(x => new HostedWorkflowInfo
        {
            Id = x.Id,
            ContentWorkflowId = x.ContentWorkflowId ?? x.Id,
            Name = x.Name ?? x.Id.ToString(),
            Status = x.Status.ToString(),
            IsActive = ExecutingStates.Contains(x.Status),
            HasError = ErrorStates.Contains(x.Status),
            Error = x.Error,
            Schedule = x.ScheduleBehavior == ScheduleBehavior.Cron ? "Cron (" + x.CronExpression + ")" : x.ScheduleBehavior.ToString(),
            ScheduleBehavior = x.ScheduleBehavior.ToString(),
            CronExpression = x.CronExpression,
            Tags = x.Tags,
            CurrentTask = x.CurrentTask,
            LastTask = x.LastTask,
            Orchestrator = x.Orchestrator?.ToString(),
            Executor = x.Executor?.ToString(),
            RetryCount = x.RetryCount,
            MaxRetries = x.MaxRetries,
            LastHealthCheck = x.LastHealthCheck,
            ExecutionStartedOn = x.ExecutionStartedOn,
            ExecutionCompletedOn = x.ExecutionCompletedOn,
            ModifiedOn = x.ModifiedOn ?? x.CreatedOn
        }).ToList();
    }

    /// <summary>
    /// A node counts as online if its last health check lies within 30 seconds of the local clock;
    /// a check 45 seconds old shows it as offline.
    /// </summary>
    public IReadOnlyList<HostedNodeInfo> GetNodes()
    {
        EnsureValid();
        var onlineSince = DateTimeOffset.Now.AddSeconds(-30);
        return CreateRepository().GetNodes().Select(x => new HostedNodeInfo
            {
                Id = x.Id,
                Name = x.Name,
                Type = x.ComponentType.ToString(),
                Role = x.Role?.ToString(),
                HostName = x.HostName,
                IsOnline = x.LastHealthCheck >= onlineSince,
                PerformanceScore = x.Score,
                Tags = x.Tags,
                LastHealthCheck = x.LastHealthCheck
            }).ToList();
    }

    /// <summary>
    /// Parses the status text back into the enum, so a null workflow or unknown text allows
    /// nothing. Start needs a non-executing status other than New, such as Paused; Stop needs an
    /// executing status; Pause allows New, Cancelling or any error state; Delete needs a
    /// non-executing status.
    /// </summary>
    public bool CanExecute(HostedWorkflowAction action, HostedWorkflowInfo? workflow)
    {
        if (workflow is null || !Enum.TryParse<WorkflowStatus>(workflow.Status, out var status))
            return false;

        return action switch
        {
            HostedWorkflowAction.Start => !ExecutingStates.Contains(status) && status != WorkflowStatus.New,
            HostedWorkflowAction.Stop => ExecutingStates.Contains(status),
            HostedWorkflowAction.Pause => status == WorkflowStatus.New || status == WorkflowStatus.Cancelling || ErrorStates.Contains(status),
            HostedWorkflowAction.Delete => !ExecutingStates.Contains(status),
            _ => false
        };
    }

    /// <summary>
    /// Checks against the Status carried in the passed info; if workflow is null, CanExecute
    /// returns false and the message shows empty name and state.
    /// </summary>
    public void Execute(HostedWorkflowAction action, HostedWorkflowInfo workflow)
    {
        EnsureValid();
        if (!CanExecute(action, workflow))
            throw new InvalidOperationException($"'{action}' is not possible for workflow '{workflow?.Name}' in state '{workflow?.Status}'.");

        var repository = CreateRepository();
        switch (action)
        {
            case HostedWorkflowAction.Start:
                // New is the status the publish option describes as starting right away.
                repository.SetStatus(workflow.Id, WorkflowStatus.New);
                break;
            case HostedWorkflowAction.Stop:
                // Stop only sets Cancelling here.
                repository.SetStatus(workflow.Id, WorkflowStatus.Cancelling);
                break;
            case HostedWorkflowAction.Pause:
                repository.SetStatus(workflow.Id, WorkflowStatus.Paused);
                break;
            case HostedWorkflowAction.Delete:
                repository.Delete(workflow.Id);
                break;
            default:
                throw new NotSupportedException($"Action '{action}' is not supported.");
        }
    }

    public byte[] GetContent(Guid workflowId)
    {
        EnsureValid();
        return CreateRepository().GetContent(workflowId);
    }

    /// <summary>
    /// The schedule name is matched ignoring case. The cron expression is trimmed and required only
    /// for Cron, and cleared otherwise.
    /// </summary>
    public void UpdateExecutionOptions(Guid workflowId, HostedWorkflowExecutionOptions options)
    {
        EnsureValid();
        if (options is null)
            throw new ArgumentNullException(nameof(options));
        if (!Enum.TryParse<ScheduleBehavior>(options.ScheduleBehavior, true, out var scheduleBehavior))
            throw new ArgumentException($"Unknown schedule behavior '{options.ScheduleBehavior}'.", nameof(options));

        var cron = scheduleBehavior == ScheduleBehavior.Cron ? options.CronExpression?.Trim() : null;
        if (scheduleBehavior == ScheduleBehavior.Cron && string.IsNullOrWhiteSpace(cron))
            throw new ArgumentException("A cron expression is required for schedule 'Cron'.", nameof(options));
        if (options.MaxRetries < 0)
            throw new ArgumentException("Max. retries must be a non-negative number.", nameof(options));

        // With one source, MergeTags only normalizes: " a , b;A" becomes "a;b", and blank input
        // becomes null.
        var tags = MergeTags(options.Tags);
        CreateRepository().UpdateExecutionOptions(workflowId, scheduleBehavior, cron, options.MaxRetries, string.IsNullOrWhiteSpace(tags) ? null : tags, GetCurrentUserId());
    }

    /// <summary>
    /// Replaces the bytes of an existing row; a workflow that is not hosted yet must go through
    /// Save first.
    /// </summary>
    public void Update(Guid workflowId, byte[] data, string? name, string? tags, bool queueForExecution)
    {
        EnsureValid();
        if (data is null || data.Length == 0)
            throw new ArgumentException("The compiled workflow is empty.", nameof(data));

        var repository = CreateRepository();
        var current = repository.GetStatus(workflowId);
        if (current is null)
            throw new InvalidOperationException($"Workflow '{name ?? workflowId.ToString()}' is not hosted yet. Publish it first via the publish dialog.");

        // A run that was stopped here is always queued again as New below, whatever
        // queueForExecution says.
        var wasActive = ExecutingStates.Contains(current.Value);
        if (wasActive)
        {
            // Stop the run termination-safe first and wait until it has left ForceCancelling,
            // so the replaced content is not executed anymore.
            repository.SetStatus(workflowId, WorkflowStatus.ForceCancelling);
            WaitForShutdown(repository, workflowId, name);
        }

        // The content id is read again from the new bytes, so it follows the replaced workflow.
        repository.UpdateContent(workflowId, data, CompiledWorkflowReader.TryReadWorkflowId(data) ?? workflowId, name, tags, queueForExecution || wasActive ? WorkflowStatus.New : WorkflowStatus.Paused, GetCurrentUserId());
    }

    /// <summary>
    /// At most about sixty status polls before the wait ends.
    /// </summary>
    private static readonly TimeSpan UpgradeShutdownTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan UpgradePollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Blocks the calling thread and sleeps before the first poll, so even a fast shutdown costs at
    /// least 500 ms. It returns as soon as the status is anything other than ForceCancelling, and
    /// throws if the row disappears. When the deadline passes, the loop ends and the method returns
    /// normally, so Update continues.
    /// </summary>
    private static void WaitForShutdown(HostingDatabaseRepository repository, Guid workflowId, string? name)
    {
        var deadline = DateTimeOffset.UtcNow + UpgradeShutdownTimeout;
        while (DateTimeOffset.UtcNow < deadline)
        {
            Thread.Sleep(UpgradePollInterval);
            var status = repository.GetStatus(workflowId);
            if (status is null)
                throw new InvalidOperationException($"Workflow '{name ?? workflowId.ToString()}' was deleted while waiting for it to stop.");
            if (status != WorkflowStatus.ForceCancelling)
                return;
        }
    }

    #endregion

    /// <summary>
    /// Same validation as Save; the controller methods call this before touching the database.
    /// </summary>
    private void EnsureValid()
    {
        var invalid = Validate().ToList();
        if (invalid.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, invalid));
    }

    /// <summary>
    /// Server and database names are trimmed. The certificate flag defaults to true when the option
    /// has no usable value, and the connect timeout is 15 seconds.
    /// </summary>
    public string BuildConnectionString()
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = _server.Value?.Trim(),
            InitialCatalog = _database.Value?.Trim(),
            TrustServerCertificate = _trustServerCertificate.GetBoolean(true),
            ApplicationName = "JALVIVEX Workflows Editor",
            ConnectTimeout = 15
        };
        if (UsesSqlAuthentication)
        {
            // Integrated security is switched off explicitly so the user id and password are used.
            builder.IntegratedSecurity = false;
            builder.UserID = _userName.Value?.Trim();
            builder.Password = _password.Value ?? string.Empty;
        }
        else
        {
            builder.IntegratedSecurity = true;
        }
        return builder.ConnectionString;
    }

    /// <summary>
    /// Any value other than the SQL login choice, including null, means Windows authentication.
    /// </summary>
    private bool UsesSqlAuthentication => string.Equals(_authentication.Value, AuthenticationSql, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A new repository on every call, so option edits apply without reconnect logic.
    /// </summary>
    private HostingDatabaseRepository CreateRepository() => new(BuildConnectionString());
    private ScheduleBehavior GetScheduleBehavior() => _scheduleBehavior.GetEnum(ScheduleBehavior.Single);

    /// <summary>
    /// Called from the constructor and whenever authentication or schedule values change.
    /// </summary>
    private void UpdateDependentOptions()
    {
        _userName.IsEnabled = UsesSqlAuthentication;
        _password.IsEnabled = UsesSqlAuthentication;
        _cronExpression.IsEnabled = GetScheduleBehavior() == ScheduleBehavior.Cron;
    }

    /// <summary>
    /// Splits every non-blank source on ';' and ',', trims the entries, drops empty ones and
    /// removes duplicates ignoring case, keeping first-seen order, then joins them with ';'. If no
    /// tags remain, it returns null instead of an empty string.
    /// </summary>
    private static string? MergeTags(params string?[] sources)
    {
        var tags = sources.Where(s => !string.IsNullOrWhiteSpace(s))
            .SelectMany(s => s!.Split([';', ','], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return tags.Count == 0 ? null : string.Join(';', tags);
    }

    /// <summary>
    /// Leaves built by GetItems carry the same id in both places; other leaves fall back to a Guid
    /// resource identifier.
    /// </summary>
    private static Guid GetWorkflowId(IVirtualFileSystemLeaf leaf)
    {
        if (leaf.Metadata is not null && leaf.Metadata.TryGetValue("workflow.id", out var value) && Guid.TryParse(value, out var id))
            return id;
        if (Guid.TryParse(leaf.ResourceIdentifier, out id))
            return id;
        throw new InvalidOperationException("The workflow id could not be determined. The leaf's resource identifier must be the workflow's Guid.");
    }

    private static string GetWorkflowName(IVirtualFileSystemLeaf leaf)
    {
        // GetItems may store a null name, in which case the leaf name is used.
        if (leaf.Metadata is not null && leaf.Metadata.TryGetValue("workflow.name", out var value) && !string.IsNullOrWhiteSpace(value))
            return value;
        var name = leaf.Name;
        // "Report.awfc" becomes "Report"; a bare ".awfc" leaves an empty name, so the resource
        // identifier is returned.
        if (!string.IsNullOrWhiteSpace(name) && name.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase))
            name = name[..^FileExtension.Length];
        return string.IsNullOrWhiteSpace(name) ? leaf.ResourceIdentifier : name;
    }

    /// <summary>
    /// Stable pseudo user id (MD5 of 'DOMAIN\account') - no Active Directory lookup.
    /// </summary>
    private static Guid GetCurrentUserId()
    {
        // Lower-casing gives the same id for differently cased spellings of one account; the
        // 16-byte MD5 digest fills the Guid exactly.
        var identity = (Environment.UserDomainName + "\\" + Environment.UserName).ToLowerInvariant();
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(identity)));
    }
}
