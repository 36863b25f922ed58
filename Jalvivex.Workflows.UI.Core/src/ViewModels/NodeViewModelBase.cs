/*
 * Base view model for a Nodify graph node that wraps one workflow task and mirrors its state into
 * bindable properties. Assigning TaskInstance, directly or through SetTaskType, unhooks the old
 * task and hooks the new one. It then picks the node colour and icon from the task's category
 * attribute, rebuilds connector tooltips from the input/output definition attributes, and calls
 * Update. Update runs again on every PropertyChanged of the task and copies display text, variable
 * labels, error state, elapsed time and status. Subclasses create connectors in SetupConnectors,
 * and ConnectionUpdate grows or trims them as links change. NodeGroupTask, in the same file, is a
 * task whose three work methods return false and which hides most engine properties from the
 * property grid.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Enums;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Contracts.Tasks;
using Jalvivex.Workflows.Tasks;
using Jalvivex.Workflows.Triggers;
using Newtonsoft.Json;
using Nodify;
using Serilog;
using Color = System.Windows.Media.Color;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

public abstract class NodeViewModelBase : ObservableObject
{
    private string? _additionalContent;
    private string _content = null!;
    private string? _description;
    private double _elapsedTime;
    private string? _errorMessage;
    private bool _hasError;
    private bool _hasValidationError;
    private BitmapImage _icon = null!;
    private string? _inputVariable;
    /// <summary>
    /// Only written and read inside UpdateToolTips, which replaces this default with the generated
    /// text.
    /// </summary>
    private string _inputToolTip = ConnectorViewModel.ToolTipDefaultText;


    private bool _isOriginalErrorSource;
    private bool _isRunning;
    private bool _isSelected;
    private Point _location;
    /// <summary>
    /// Default node size is 200 by 100; both size properties are virtual so subclasses can override
    /// them.
    /// </summary>
    private double _nodeHeight = 100;
    private double _nodeWidth = 200;
    private string? _outputToolTip = ConnectorViewModel.ToolTipDefaultText;
    private string? _outputVariable;
    private bool _skipValidation;
    private WorkflowTaskStatus _status;
    /// <summary>
    /// Starting with a NullTask means SetColor, SetIcon and the variable-text helpers have an
    /// instance to reflect on before a real task is assigned.
    /// </summary>
    private IWorkflowTaskBase _taskInstance = new NullTask();
    private string? _validationMessage;


    [Browsable(false)] public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }
    [Browsable(false)] public string Content { get => _content; set => SetField(ref _content, value); }

    [Browsable(false)] public string? AdditionalContent { get => _additionalContent; set => SetField(ref _additionalContent, value); }
    /// <summary>
    /// The four Auto flags below are read only by ConnectionUpdate: by default outputs grow and
    /// shrink automatically, while inputs are only trimmed.
    /// </summary>
    [Browsable(false)] public ObservableCollection<ConnectorViewModel> Input { get; set; } = [];
    [Browsable(false)] public ObservableCollection<ConnectorViewModel> Output { get; set; } = [];
    [Browsable(false)] public bool AutoGenerateOutputs { get; set; } = true;
    [Browsable(false)] public bool AutoGenerateInputs { get; set; } = false;
    [Browsable(false)] public bool AutoCleanupInputs { get; set; } = true;
    [Browsable(false)] public bool AutoCleanupOutputs { get; set; } = true;
    [Browsable(false)] [JsonIgnore] public BitmapImage Icon { get => _icon; set => SetField(ref _icon, value); }
    /// <summary>
    /// Set by SetTaskType, or filled lazily from the instance's runtime type in Update when still
    /// null.
    /// </summary>
    [JsonIgnore] public Type? TaskType { get; set; }
    public string? Description { get => _description; set => SetField(ref _description, value); }
    [Browsable(false)] public Point Location { get => _location; set => SetField(ref _location, value); }
    /// <summary>
    /// Plain auto-property: SetColor changes it without going through SetField.
    /// </summary>
    [Browsable(false)] [JsonIgnore] public Color TaskTypeColor { get; set; } = Colors.DarkSlateBlue;
    [Browsable(false)] [JsonIgnore] public virtual double NodeWidth { get => _nodeWidth; set => SetField(ref _nodeWidth, value); }
    [Browsable(false)] [JsonIgnore] public virtual double NodeHeight { get => _nodeHeight; set => SetField(ref _nodeHeight, value); }
    public string? ErrorMessage { get => _errorMessage; set => SetField(ref _errorMessage, value); }
    [Browsable(false)] public bool HasValidationError { get => _hasValidationError; set => SetField(ref _hasValidationError, value); }
    [Browsable(false)] public string? ValidationMessage { get => _validationMessage; set => SetField(ref _validationMessage, value); }

    [Category("5 - Debugging")]
    [DisplayName("Skip Validation")]
    [Description("If enabled, this node will be excluded from workflow validation checks.")]
    public bool SkipValidation { get => _skipValidation; set => SetField(ref _skipValidation, value); }

    [Browsable(false)]
    public bool IsOriginalErrorSource
    {
        get => _isOriginalErrorSource;
        set => SetField(ref _isOriginalErrorSource, value);
    }

    public double ElapsedTime { get => _elapsedTime; set => SetField(ref _elapsedTime, value); }
    public WorkflowTaskStatus Status { get => _status; set => SetField(ref _status, value); }
    public string? InputVariable { get => _inputVariable; set => SetField(ref _inputVariable, value); }
    public string? OutputVariable { get => _outputVariable; set => SetField(ref _outputVariable, value); }

    public IWorkflowTaskBase TaskInstance
    {
        // Handlers are removed from the outgoing task before the swap, so a replaced task no
        // longer triggers Update on this node; SetupEvents then hooks the new one.
        get => _taskInstance; set
        {
            if (_taskInstance is not null)
            {
                _taskInstance.PropertyChanged -= TaskInstance_PropertyChanged;
                _taskInstance.OnStateHasChanged -= TaskInstance_OnStateHasChanged;
            }

            SetField(ref _taskInstance, value);
            SetupEvents();
        }
    }


    /// <summary>
    /// Must fill Input and Output; it is called only by InitializeConnections, after the
    /// collections have been emptied.
    /// </summary>
    protected abstract void SetupConnectors();


    /// <summary>
    ///     Clears existing connectors
    /// </summary>
    protected void ClearConnectors()
    {
        Input.Clear();
        Output.Clear();
    }

    /// <summary>
    /// Clearing first keeps repeated calls from stacking duplicate connectors.
    /// </summary>
    public void InitializeConnections()
    {
        ClearConnectors();
        SetupConnectors();
    }

    /// <summary>
    /// Without an instance, one is built with Activator, which needs a public parameterless
    /// constructor; the cast throws if the type does not implement IWorkflowTaskBase. SetColor ends
    /// up running twice, once through the TaskInstance setter and once here.
    /// </summary>
    public void SetTaskType(Type taskType, IWorkflowTaskBase? instance = null)
    {
        TaskType = taskType;
        TaskInstance = instance ?? (IWorkflowTaskBase)Activator.CreateInstance(TaskType)!;
        SetColor();
    }

    /// <summary>
    /// Removing before adding keeps each handler attached exactly once, even when the same instance
    /// is assigned again. Update runs even when there is no task, and then returns at once.
    /// </summary>
    private void SetupEvents()
    {
        if (TaskInstance is not null)
        {
            TaskInstance.PropertyChanged -= TaskInstance_PropertyChanged;
            TaskInstance.OnStateHasChanged -= TaskInstance_OnStateHasChanged;

            TaskInstance.PropertyChanged += TaskInstance_PropertyChanged;
            TaskInstance.OnStateHasChanged += TaskInstance_OnStateHasChanged;
            SetColor();
            UpdateToolTips(TaskInstance);
        }

        Update();
    }

    /// <summary>
    /// Reads the attributes declared on the task's concrete type. The last DescriptionAttribute, if
    /// any, overwrites Description. Every existing connector on a side receives that side's
    /// tooltip, and is marked required when any definition on that side has IsRequired.
    /// </summary>
    private void UpdateToolTips(IWorkflowTaskBase? taskInstance)
    {
        if (taskInstance is null)
        {
            return;
        }

        IEnumerable<WorkflowTaskInputDefinitionAttribute>? inputDefinitions = taskInstance.GetType().GetCustomAttributes<WorkflowTaskInputDefinitionAttribute>();
        IEnumerable<WorkflowTaskOutputDefinitionAttribute>? outputDefinitions = taskInstance.GetType().GetCustomAttributes<WorkflowTaskOutputDefinitionAttribute>();
        DescriptionAttribute? description = taskInstance.GetType().GetCustomAttributes<DescriptionAttribute>().LastOrDefault();
        if (description != null)
        {
            Description = description.Description;
        }

        string inputText = "(" + ConnectorViewModel.ToolTipDefaultText + ")" + Environment.NewLine;
        string outputText = "(" + ConnectorViewModel.ToolTipDefaultText + ")" + Environment.NewLine;
        inputText = GenerateToolTip(inputDefinitions, inputText);
        outputText = GenerateToolTip(outputDefinitions, outputText);
        _inputToolTip = inputText;
        _outputToolTip = outputText;
        bool showInputWarning = inputDefinitions.Any(x => x.IsRequired);
        bool showOutputWarning = outputDefinitions.Any(x => x.IsRequired);

        foreach (ConnectorViewModel input in Input.ToArray())
        {
            input.ToolTip = _inputToolTip;
            input.IsRequired = showInputWarning;
        }

        foreach (ConnectorViewModel output in Output.ToArray())
        {
            output.ToolTip = _outputToolTip;
            output.IsRequired = showOutputWarning;
        }
    }

    /// <summary>
    /// Returns the text unchanged when there are no attributes. Example with one unnamed,
    /// non-default string definition: the header "(default text)", then a blank line, "1 types(s)
    /// are available:", a blank line, and "\t•  [DEFAULT] [String]  description". A single entry is
    /// always tagged DEFAULT.
    /// </summary>
    private static string GenerateToolTip([AllowNull] IEnumerable<WorkflowTaskDataExchangeAttributeBase> attributes, string inputText)
    {
        if (attributes is not null && attributes.Any())
        {
            inputText += Environment.NewLine;
            inputText += $"{attributes.Count()} types(s) are available:";
            inputText += Environment.NewLine;
            inputText += Environment.NewLine;
            foreach (WorkflowTaskDataExchangeAttributeBase filter in attributes)
            {
                string name = string.IsNullOrWhiteSpace(filter.Name)
                    ? string.Empty
                    : "(" + filter.Name + ") - ";
                string attribute = filter.IsDefault || attributes.Count() == 1
                    ? " [DEFAULT] "
                    : string.Empty;
                string optional = filter.IsOptional ? " [OPTIONAL] " : string.Empty;
                string required = filter.IsRequired ? " [REQUIRED] " : string.Empty;
                inputText += $"\t• {required}{attribute}{optional}[{filter.Type.Name}] {name} {filter.Description}{Environment.NewLine}";
            }

            inputText += Environment.NewLine;
        }

        return inputText;
    }


    /// <summary>
    /// Maps the category string to a colour, with DarkSlateBlue for unlisted categories. Without a
    /// category attribute the colour keeps its previous value. The icon is reloaded in either case.
    /// </summary>
    private void SetColor()
    {
        if (TaskInstance.GetType().GetCustomAttributes(typeof(WorkflowTaskCategoryAttribute), true).FirstOrDefault()
            is WorkflowTaskCategoryAttribute attrib)
        {
            TaskTypeColor = attrib.Category switch
            {
                "Core" => Colors.DarkRed,
                "Core Extensions" => Colors.Indigo,
                "Task" => Colors.DarkBlue,
                "Core Triggers" => Colors.Tomato,
                "Core Extension Triggers" => Colors.DarkOrange,
                "Triggers" => Colors.LightCoral,
                _ => Colors.DarkSlateBlue
            };
        }

        // load icon
        SetIcon();
    }

    /// <summary>
    /// The icon is looked up first in the task's own assembly under IconResourceKey, then in the
    /// category default. With no attribute or no stream found, Icon keeps its previous value, which
    /// starts out null.
    /// </summary>
    private void SetIcon()
    {
        if (TaskInstance.GetType().GetCustomAttributes(typeof(WorkflowTaskCategoryAttribute), true).FirstOrDefault()
            is WorkflowTaskCategoryAttribute attrib)
        {
            Stream? colorImage = string.IsNullOrWhiteSpace(attrib.IconResourceKey)
                ? null
                : TaskInstance.GetType().Assembly.GetManifestResourceStream(attrib.IconResourceKey);

            colorImage ??= GetDefaultIconStream(attrib);
            using Stream? stream = colorImage;

            if (stream is not null)
            {
                BitmapImage colorBrush = new();
                colorBrush.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the using declaration can
                // dispose it afterwards. Freeze makes the bitmap read-only and usable from other
                // threads.
                colorBrush.CacheOption = BitmapCacheOption.OnLoad;
                colorBrush.StreamSource = stream;
                colorBrush.EndInit();
                colorBrush.Freeze();

                Icon = colorBrush;
            }
        }
    }

    /// <summary>
    /// The three trigger categories get the trigger image and everything else gets the task image,
    /// both from the contracts assembly. Returns null if that resource is not embedded.
    /// </summary>
    private static Stream? GetDefaultIconStream(WorkflowTaskCategoryAttribute attrib)
    {
        Stream? assemblyResourceStream;
        switch (attrib.Category)
        {
            case "Core Triggers":
            case "Core Extension Triggers":
            case "Triggers":
                assemblyResourceStream =
                    typeof(WorkflowTaskCategoryAttribute).Assembly.GetManifestResourceStream(
                        "Jalvivex.Workflows.Contracts.Assets.Trigger.png");
                break;
            default:
                assemblyResourceStream =
                    typeof(WorkflowTaskCategoryAttribute).Assembly.GetManifestResourceStream(
                        "Jalvivex.Workflows.Contracts.Assets.Task2.png");
                break;
        }

        return assemblyResourceStream;
    }

    private void TaskInstance_OnStateHasChanged(object? sender, EventArgs e)
    {
    }

    /// <summary>
    /// Any property change on the task refreshes the whole node.
    /// </summary>
    private void TaskInstance_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        Update();
    }

    /// <summary>
    /// The type checks are independent ifs, so later matches overwrite Content. The category
    /// attribute block runs last and overrides type-specific text. If the named property is missing
    /// or not a string, it sets Content or AdditionalContent to null.
    /// </summary>
    public void Update()
    {
        if (TaskInstance is null)
        {
            return;
        }

        TaskType ??= TaskInstance.GetType();

        if (TaskType == typeof(StartTask))
        {
            Content = ((StartTask)TaskInstance).Description;
        }

        // Matches derived types only, not ExpressionWorkflowTaskBase itself.
        if (TaskType.IsSubclassOf(typeof(ExpressionWorkflowTaskBase)))
        {
            Content = ((ExpressionWorkflowTaskBase)TaskInstance).Expression;
        }

        if (TaskType == typeof(ForEachTask))
        {
            ForEachTask task = (ForEachTask)TaskInstance;
            AdditionalContent = task.ElementVariableName ?? "";
        }

        if (TaskType == typeof(TimedTrigger))
        {
            TimedTrigger task = (TimedTrigger)TaskInstance;
            Content = $"{task.Interval} (+/- {task.Tolerance}) ms";
        }


        if (TaskType == typeof(CronTrigger))
        {
            CronTrigger task = (CronTrigger)TaskInstance;
            Content = task.GetDescription();
        }

        if (TaskType == typeof(HttpListenerTrigger))
        {
            HttpListenerTrigger task = (HttpListenerTrigger)TaskInstance;
            Content = task.Prefixes;
        }

        if (TaskType == typeof(WaitTask))
        {
            WaitTask task = (WaitTask)TaskInstance;
            Content = $"{task.Interval} (+/- {task.Tolerance}) ms";
        }

        if (TaskType == typeof(TimeThrottledScope))
        {
            TimeThrottledScope task = (TimeThrottledScope)TaskInstance;
            // Hours are truncated totals, so an interval of 1 day 2 h 5 min 3 s shows "26h 5m 3s".
            string time = $"{(int)task.Interval.TotalHours}h {task.Interval.Minutes}m {task.Interval.Seconds}s";
            Content = $"{time} AND ({task.StateValue})";
        }


        if (TaskInstance.GetType().GetCustomAttributes(typeof(WorkflowTaskCategoryAttribute), true).FirstOrDefault()
            is WorkflowTaskCategoryAttribute attrib)
        {
            if (!string.IsNullOrWhiteSpace(attrib.ContentProperty))
            {
                string? val = TaskInstance.GetType().GetProperty(attrib.ContentProperty)
                    ?.GetValue(TaskInstance) as string;

                Content = val;
            }

            if (!string.IsNullOrWhiteSpace(attrib.AdditionalContentProperty))
            {
                string? val =
                    TaskInstance.GetType().GetProperty(attrib.AdditionalContentProperty)?.GetValue(TaskInstance) as
                        string;

                AdditionalContent = val;
            }
        }

        OutputVariable = CreateOutputVariableText();
        InputVariable = CreateInputVariableText();
        ErrorMessage = TaskInstance.LastErrorMessage;

        // The node counts as the original error source only when none of its child tasks carries
        // an error with the same message. A message shared with a child means the error came up
        // from that child.
        if (TaskInstance.HasError && !string.IsNullOrWhiteSpace(TaskInstance.LastErrorMessage))
        {
            IsOriginalErrorSource = !TaskInstance.GetChildTasks().Any(c => c.HasError && c.LastErrorMessage == TaskInstance.LastErrorMessage);
        }
        else
        {
            IsOriginalErrorSource = false;
        }

        // Ticks are 100 ns units, so 12,345,678 ticks give 1234.5678 ms, shown as 1234.57.
        ElapsedTime = Math.Round(new TimeSpan(TaskInstance.ElapsedTicks).TotalMilliseconds, 2);
        Status = TaskInstance.Status;
    }

    /// <summary>
    /// Parent scope wins over global. With name "x" and both flags set, the result is "P (x)"; with
    /// only global it is "* (x)". Without flags the name is returned as is, including null or
    /// whitespace.
    /// </summary>
    private string? CreateInputVariableText()
    {
        string? variableName = TaskInstance.CustomInputVariableName;
        bool isGlobal = TaskInstance.UseGlobalVariable || TaskInstance.UseGlobalScopeForInput;
        bool isParent = TaskInstance.UseParentVariable || TaskInstance.UseParentScopeForInput;
        bool hasVariableName = !string.IsNullOrWhiteSpace(variableName);
        if (hasVariableName && isParent)
        {
            return $"P ({variableName})";
        }

        return hasVariableName && isGlobal ? $"* ({variableName})" : variableName;
    }

    /// <summary>
    /// Same labelling rules as CreateInputVariableText, but using the output-scope flags.
    /// </summary>
    private string? CreateOutputVariableText()
    {
        string? variableName = TaskInstance.CustomOutputVariableName;
        bool isGlobal = TaskInstance.UseGlobalVariable || TaskInstance.UseGlobalScopeForOutput;
        bool isParent = TaskInstance.UseParentVariable || TaskInstance.UseParentScopeForOutput;
        bool hasVariableName = !string.IsNullOrWhiteSpace(variableName);
        if (hasVariableName && isParent)
        {
            return $"P ({variableName})";
        }

        return hasVariableName && isGlobal ? $"* ({variableName})" : variableName;
    }

    /// <summary>
    /// The Node back-reference ties the connector to this view model.
    /// </summary>
    public void AddInput(string? title = null)
    {
        Input.Add(new ConnectorViewModel
        {
            Title = title,
            Node = this,
            IsInput = true
        });
    }

    public void AddOutput(string? title = null)
    {
        Output.Add(new ConnectorViewModel
        {
            Title = title,
            Node = this,
            IsOutput = true
        });
    }

    /// <summary>
    /// Keeps at most one free connector per side when cleanup is on, and adds one when every
    /// connector on a side is linked. Example: outputs [A linked, B free, C free] lose C, and
    /// nothing is added. Once B is linked, a new output copies A's title. An empty side counts as
    /// all linked, so it gets one connector with a null title.
    /// </summary>
    public void ConnectionUpdate()
    {
        if (AutoCleanupOutputs)
        {
            // ToArray takes a snapshot so the collection is not modified while it is being
            // enumerated; Skip(1) spares the first free connector.
            IEnumerable<ConnectorViewModel> nonConnected = Output.Where(x => x.IsConnected is false).Skip(1).ToArray();
            foreach (ConnectorViewModel output in nonConnected)
            {
                Output.Remove(output);
            }
        }

        if (AutoGenerateOutputs)
        {
            if (Output.All(x => x.IsConnected))
            {
                ConnectorViewModel? first = Output.FirstOrDefault();
                AddOutput(first?.Title);
            }
        }

        if (AutoCleanupInputs)
        {
            IEnumerable<ConnectorViewModel> nonConnected = Input.Where(x => x.IsConnected is false).Skip(1).ToArray();
            foreach (ConnectorViewModel input in nonConnected)
            {
                Input.Remove(input);
            }
        }

        if (AutoGenerateInputs)
        {
            if (Input.All(x => x.IsConnected))
            {
                ConnectorViewModel? first = Input.FirstOrDefault();
                AddInput(first?.Title);
            }
        }

        // Reasserts the direction flags on every connector, whether it was newly added or already
        // present.
        foreach (ConnectorViewModel output in Output)
        {
            output.IsOutput = true;
            output.IsInput = false;
        }

        foreach (ConnectorViewModel input in Input)
        {
            input.IsOutput = false;
            input.IsInput = true;
        }
    }

    /// <summary>
    /// Produces "TypeName - 'TaskName'". A null TaskType leaves just " - 'TaskName'".
    /// </summary>
    public override string ToString()
    {
        return TaskType?.Name + " - " + $"'{TaskInstance?.Name}'";
    }
}


/// <summary>
/// Task used for node groups. The engine-facing properties carry ReadOnly and Browsable(false), and
/// most also JsonIgnore, so the property grid shows essentially only Description.
/// </summary>
public class NodeGroupTask : WorkflowTaskBase
{
    private string? _description;

    [JsonIgnore] [Browsable(false)] public bool IgnoreIfDebuggerIsAttached { get; set; }

    [JsonIgnore] [Browsable(false)] public bool BreakOnPreExecution { get; set; }

    [JsonIgnore] [Browsable(false)] public bool BreakOnPostExecution { get; set; }

    [ReadOnly(true)] [Browsable(false)] public Guid InstanceIdentifier { get; }

    [ReadOnly(true)] [Browsable(false)] public Guid Identifier { get; set; }


    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public bool UseGlobalVariable { get; set; }

    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public string? CustomInputVariableName { get; set; }

    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public string? CustomOutputVariableName { get; set; }

    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public int PreActionInterval { get; set; }

    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public int PostActionInterval { get; set; }

    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public bool IgnoreTaskCompletionHandling { get; set; }

    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public bool ContinueOnError { get; set; }

    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public bool RetryEnabled { get; set; }

    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public int MaxRetries { get; set; }

    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public TimeSpan RetryInterval { get; set; }


    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public bool IsRunning { get; set; }

    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public bool HasError { get; set; }

    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public string? LastErrorMessage { get; set; }

    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public Exception? LastThrownException { get; set; }


    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public bool HasCompleted { get; set; }

    [JsonIgnore]
    [ReadOnly(true)]
    [Browsable(false)]
    public bool StopSignalReceived { get; set; }

    public string? Description { get => _description; set => SetField(ref _description, value); }

    /// <summary>
    /// Setup, execution and teardown each complete immediately with false.
    /// </summary>
    protected override Task<bool> DoAsync(IWorkflowDataContext context)
    {
        return Task.FromResult(false);
    }

    protected override Task<bool> DoSetupAsync()
    {
        return Task.FromResult(false);
    }

    protected override Task<bool> DoTearDownAsync()
    {
        return Task.FromResult(false);
    }
}
