/*
 * Joins a path taken from the task's required string input with a path part written as an
 * expression, and emits the joined path as the default output. PathPart and the hidden legacy
 * Expression property both read and write the base Expression, so ResolveExpression sees the same
 * text whichever name a saved workflow used. UseExpressionAsSource only swaps the two arguments
 * given to Path.Combine.
 */
using System.ComponentModel;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks;

/// <summary>
/// A task that combines paths.
/// </summary>
[WorkflowTaskCategory("Core Extensions", "FileSystem I/O")]
[WorkflowTaskInputDefinition(typeof(string), Description = "The given path or a part of it.", IsRequired = true,
    IsDefault = true)]
[WorkflowTaskOutputDefinition(typeof(string), Description = "Combined path", IsDefault = true)]
[Description("A task that combines a path with a given part.")]
public sealed class CombinePathTask : ExpressionWorkflowTaskBase
{
    /// <summary>
    /// Backing field for UseExpressionAsSource, written through SetField like the other editable
    /// settings.
    /// </summary>
    private bool _useExpressionAsSource;

    /// <summary>
    /// The path part to combine.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Path Part")]
    [Description("The directory path or part to combine. You can use previously defined variables here as well.")]
    public string PathPart
    {
        get => Expression;
        set => Expression = value;
    }

    /// <summary>
    /// Legacy alias for <see cref="PathPart"/>. Kept so workflows serialized with the
    /// old "Expression" property name still load. Should not be set in code.
    /// </summary>
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("Use PathPart instead. Kept for loading legacy workflows.")]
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
    /// If true the expression will be used as the source part.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Use PathPart As Source")]
    [Description("If true the expression will be used as the source part.")]
    public bool UseExpressionAsSource
    {
        get => _useExpressionAsSource;
        set => SetField(ref _useExpressionAsSource, value);
    }

    /// <summary>
    /// Initializes a new instance of <see cref="CombinePathTask"/>.
    /// </summary>
    public CombinePathTask()
    {
        Name = "Combine Path Task";
    }
    
    /// <inheritdoc />
    protected override Task<bool> DoAsync(IWorkflowDataContext context)
    {
        // The input is the first path argument unless UseExpressionAsSource is set, in which case
        // it becomes the second.
        var source = GetInput<string>(context);
        // The path part can contain workflow variables, so it is resolved on each run rather than
        // read as plain text.
        var expression = ResolveExpression<string>();

        // Path.Combine puts its first argument before its second. Input 'reports' with part
        // 'archive' gives 'reports', separator, 'archive'; with UseExpressionAsSource set the same
        // values give 'archive', separator, 'reports'. If the second argument is rooted,
        // Path.Combine returns it alone and drops the first. A null argument throws
        // ArgumentNullException.
        SetOutput(
            context,
            UseExpressionAsSource
                ? Path.Combine(expression, source) : Path.Combine(source, expression),
            appendAsArrayIfNotExists: true);

        // The join is synchronous, so a completed task is returned once the output is set.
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
