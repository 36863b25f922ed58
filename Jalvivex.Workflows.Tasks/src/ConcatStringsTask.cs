/*
 * Builds a string from the optional default input and the resolved Text expression, then emits it
 * as the default output. DoAsync applies its steps in a fixed order. First comes an optional
 * newline in front of the input, then the expression joined before or after the input, then an
 * optional newline at the end. The three flags are independent booleans stored through SetField,
 * so any combination is allowed.
 */
using System.ComponentModel;
using System.Text;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Messages;

namespace Jalvivex.Workflows.Tasks;

/// <summary>
/// A task that concatenates strings 
/// </summary>
[WorkflowTaskCategory("Core Extensions", "Transformation & Manipulation", AddToBasicCollection = true,
    IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Converter.png")]
[WorkflowTaskInputDefinition(typeof(string), Description = "The input string for the operation",
    IsDefault = true, IsOptional = true)]
[WorkflowTaskOutputDefinition(typeof(string), Description = "Emits the processed string", IsDefault = true)]
[Description("A task that concatenates strings")]
public sealed class ConcatStringsTask : ExpressionWorkflowTaskBase
{
    /// <summary>
    /// The text to concat.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Text")]
    [Description("Text to concat")]
    public string Text
    {
        get => Expression;
        set => Expression = value;
    }

    /// <summary>
    /// Legacy alias for <see cref="Text"/>. Kept so workflows serialized with the
    /// old "Expression" property name still load. Should not be set in code.
    /// </summary>
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("Use Text instead. Kept for loading legacy workflows.")]
    public new string Expression
    {
        get => base.Expression;
        set => base.Expression = value;
    }

    /// <summary>
    /// Prevents the serializer from emitting the legacy <c>Expression</c> alias when
    /// saving.
    /// </summary>
    /// <returns>Always <c>false</c>.</returns>
    public bool ShouldSerializeExpression() => false;
    
    /// <summary>
    /// A backing field for <see cref="AppendToStart"/>.
    /// </summary>
    private bool _appendToStart = false;
    
    /// <summary>
    /// Append the text to the start of the input string.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Append To Start")]
    [Description("Append the text to the start of the input string")]
    public bool AppendToStart
    {
        get => _appendToStart;
        set => SetField(ref _appendToStart, value);
    }
    
    /// <summary>
    /// A backing field for <see cref="AddNewLineToStart"/>.
    /// </summary>
    private bool _addNewLineToStart = false;
    
    
    /// <summary>
    /// Add a new line to the start of the input string.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Add New Line To Start")]
    [Description("Add a new line to the start of the input string")]
    public bool AddNewLineToStart
    {
        get => _addNewLineToStart;
        set => SetField(ref _addNewLineToStart, value);
    }
    
    /// <summary>
    /// A backing field for <see cref="AddNewLineToEnd"/>.
    /// </summary>
    private bool _addNewLineToEnd = false;
    
    /// <summary>
    /// Add a new line to the end of the input string.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Add New Line To End")]
    [Description("Add a new line to the end of the input string")]
    public bool AddNewLineToEnd
    {
        get => _addNewLineToEnd;
        set => SetField(ref _addNewLineToEnd, value);
    }
    
    /// <summary>
    /// Initializes a new instance of <see cref="ConcatStringsTask"/>.
    /// </summary>
    public ConcatStringsTask()
    {
        Name = "Concat Strings Task";
    }
    
    /// <inheritdoc />
    protected override Task<bool> DoAsync(IWorkflowDataContext context)
    {
        // A missing or null input is treated as empty, so the task can produce text from Text
        // alone.
        var inputString = this.GetInput<string>(context) ?? string.Empty;
        // The untyped overload is used so the result can be checked below for either a string or a
        // single char.
        var resolved = ResolveExpression();

        // Only a string or a char result is used. Null or any other resolved type, such as a
        // number, leaves the expression empty, and the input then passes through with only the
        // newline settings applied.
        var expression = string.Empty;
        if (resolved is string candidate)
        {
            expression = candidate;
        }

        if (resolved is char singleChar)
        {
            expression = singleChar.ToString();
        }

        // The leading newline goes onto the input before the expression is joined. With
        // AppendToStart also set, it therefore ends up between the expression and the input. Input
        // 'a' and Text 'b' give 'b', newline, 'a'. Without AppendToStart they give newline, 'a',
        // 'b'. AppendLine writes Environment.NewLine.
        if (AddNewLineToStart)
        {
            inputString = new StringBuilder()
                .AppendLine()
                .Append(inputString).ToString();
        }

        // AppendToStart picks which side of the (possibly newline-prefixed) input the expression
        // is joined to. The default false appends it after the input.
        if (AppendToStart)
        {
            inputString = new StringBuilder()
                .Append(expression)
                .Append(inputString).ToString();
        }
        else
        {
            inputString = new StringBuilder()
                .Append(inputString)
                .Append(expression).ToString();
        }
        
        // The trailing newline is the same Environment.NewLine. It is added after the joined
        // result, whichever side the expression went to.
        if (AddNewLineToEnd)
        {
            inputString += new StringBuilder()
                .Append(Environment.NewLine).ToString();
        }

        // The finished string replaces the input as this task's default output.
        this.SetOutput(context, inputString, appendAsArrayIfNotExists: true);
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    protected override Task<bool> DoSetupAsync()
    {
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    protected override Task<bool> DoTearDownAsync()
    {
        return Task.FromResult(true);
    }
}
