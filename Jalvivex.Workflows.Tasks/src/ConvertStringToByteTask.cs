/*
 * Encodes the default string input into bytes with a named encoding and emits the array as the
 * default output. EncodingName is stored in the base Expression, so the encoding is resolved
 * through ResolveExpression and can come from a workflow variable. The constructor starts it at
 * UTF-8, and the hidden legacy Expression property shares the same value for older saved
 * workflows.
 */
using System.ComponentModel;
using System.Text;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks;

/// <summary>
/// A task that converts a string to a byte array
/// </summary>
[WorkflowTaskCategory("Core Extensions", "Transformation & Manipulation", AddToBasicCollection = true,
    IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Converter.png")]
[WorkflowTaskInputDefinition(typeof(string), Description = "The input string for the operation",
    IsDefault = true, IsOptional = true)]
[WorkflowTaskOutputDefinition(typeof(byte[]), Description = "Emits the converted data", IsDefault = true)]
[Description("A task that converts a string to a byte array")]
public sealed class ConvertStringToByteTask : ExpressionWorkflowTaskBase
{
    /// <summary>
    /// The encoding format to use.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Encoding")]
    [Description("The encoding format to use")]
    public string EncodingName
    {
        // Because the name lives in the base Expression, it is resolved on every run rather than
        // fixed at design time.
        get => Expression;
        set => Expression = value;
    }

    /// <summary>
    /// Legacy alias for <see cref="EncodingName"/>. Kept so workflows serialized with the
    /// old "Expression" property name still load. Should not be set in code.
    /// </summary>
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("Use EncodingName instead. Kept for loading legacy workflows.")]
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
    /// Creates a new instance of <see cref="ConvertStringToByteTask"/>.
    /// </summary>
    public ConvertStringToByteTask()
    {
        Name = "Convert String to Byte Task";
        // Set in the constructor so a new task has a usable encoding name. A name that
        // Encoding.GetEncoding does not know makes DoAsync throw ArgumentException.
        EncodingName = "UTF-8";
    }

    /// <inheritdoc />
    protected override Task<bool> DoAsync(IWorkflowDataContext context)
    {
        // The text is taken as given. A null input reaches GetBytes below, which throws
        // ArgumentNullException.
        var data = this.GetInput<string>(context);
        // With UTF-8, 'Hi' becomes 0x48 0x69, while a character such as 'é' takes two bytes, so
        // the array can be longer than the string. With 'us-ascii', characters outside ASCII are
        // written as '?' rather than raising an error.
        var result = Encoding
            .GetEncoding(ResolveExpression<string>())
            .GetBytes(data);

        // The byte array becomes this task's default output.
        SetOutput(context, result, appendAsArrayIfNotExists: true);
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    protected override Task<bool> DoSetupAsync() => Task.FromResult(true);

    /// <inheritdoc />
    protected override Task<bool> DoTearDownAsync() => Task.FromResult(true);
}
