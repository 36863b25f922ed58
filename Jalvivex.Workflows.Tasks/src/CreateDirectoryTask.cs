/*
 * Ensures a directory exists and emits true when this run created it and false when it was already
 * there. The path comes from the DirectoryPath expression or, failing that, from a DirectoryInfo
 * or string input, so the task can follow one that builds a path. DirectoryPath and the hidden
 * legacy Expression share the base Expression, so older saved workflows supply the same path.
 */
using System.ComponentModel;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks;

/// <summary>
/// A task that creates a directory if it does not exist.
/// </summary>
[WorkflowTaskCategory("Core Extensions", "FileSystem I/O", ContentProperty = "DirectoryPath")]
[WorkflowTaskInputDefinition(typeof(DirectoryInfo),
    Description = "Can process a directory info containing the path.",
    IsDefault = true, IsOptional = true)]
[WorkflowTaskInputDefinition(typeof(string),
    Description = "Can process a string containing the path.",
    IsDefault = false, IsOptional = true)]
[WorkflowTaskOutputDefinition(typeof(bool),
    Description = "Returns a bool that indicates if the directory was created or not.", IsDefault = true)]
[Description("A task that creates a directory if it does not exist.")]
public sealed class CreateDirectoryTask : ExpressionWorkflowTaskBase
{
    /// <summary>
    /// The directory path to create. You can use previously defined variables here
    /// as well to e.g., create the path of the file you want to write to.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Directory Path")]
    [Description("The directory path to create. You can use previously defined variables here as well.")]
    public string DirectoryPath
    {
        // Because the path lives in the base Expression, it is resolved on each run and may
        // contain workflow variables.
        get => Expression;
        set => Expression = value;
    }

    /// <summary>
    /// Legacy alias for <see cref="DirectoryPath"/>. Kept so workflows serialized with the
    /// old "Expression" property name still load. Should not be set in code.
    /// </summary>
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("Use DirectoryPath instead. Kept for loading legacy workflows.")]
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
    /// Creates a new instance of <see cref="CreateDirectoryTask"/>.
    /// </summary>
    public CreateDirectoryTask()
    {
        Name = "Create Directory Task";
    }

    /// <inheritdoc />
    protected override Task<bool> DoAsync(IWorkflowDataContext context)
    {
        // The expression is used first, then the DirectoryInfo input's FullName, then the string
        // input. A later source is used only when every earlier one gives null. A relative string
        // path is resolved against the current working directory by the file system calls.
        var path = ResolveExpression<string>()
                   ?? GetInput<DirectoryInfo>(context)?.FullName
                   ?? GetInput<string>(context);

        // Directory.Exists returns false when the path names an existing file. That case reaches
        // CreateDirectory, which throws IOException.
        if (!Directory.Exists(path))
        {
            // CreateDirectory also creates any missing parent folders, so 'a/b/c' with none of
            // them present yields true after this one call. A null path throws
            // ArgumentNullException here.
            Directory.CreateDirectory(path);
            SetOutput(context, true, appendAsArrayIfNotExists: true);
        }
        else
        {
            // An existing directory is not treated as an error; false simply tells later tasks the
            // folder was not new.
            SetOutput(context, false, appendAsArrayIfNotExists: true);
        }

        // The task reports success either way; whether the folder was created is carried only in
        // the output.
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
