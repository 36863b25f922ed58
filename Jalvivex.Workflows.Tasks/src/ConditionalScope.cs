/*
 * Runs the child tasks of a transaction scope only when the Condition expression resolves to the
 * boolean true. The base class drives the scope. DoScopedAsync decides whether the branch runs and
 * returns the scoped context that branch produced. DoConclusionAsync has no follow-up work.
 * Condition and the hidden legacy Expression share the base Expression, so older saved workflows
 * still supply the same condition.
 */
using System.ComponentModel;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Messages;

namespace Jalvivex.Workflows.Tasks;

/// <summary>
/// A task that executes its scope-tasks only if the expression is true
/// </summary>
[WorkflowTaskCategory("Core Extensions", "Logical")]
[Description("A task that executes its scope-tasks only if the expression is true")]
public class ConditionalScope : TransactionScopeTaskBase
{
    /// <summary>
    /// The boolean expression to evaluate. If true, the scope's child tasks are executed.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Condition")]
    [Description("The boolean expression to evaluate. If true the scope's child tasks are executed.")]
    public string Condition
    {
        // Reading and writing the base Expression means ResolveExpression in DoScopedAsync
        // evaluates exactly this text.
        get => Expression;
        set => Expression = value;
    }

    /// <summary>
    /// Legacy alias for <see cref="Condition"/>. Kept so workflows serialized with the
    /// old "Expression" property name still load. Should not be set in code.
    /// </summary>
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("Use Condition instead. Kept for loading legacy workflows.")]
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
    /// Creates a new instance of <see cref="ConditionalScope"/>.
    /// </summary>
    public ConditionalScope()
    {
        Name = "Conditional Scope";
    }
    
    /// <inheritdoc cref="TransactionScopeTaskBase.DoConclusionAsync"/>
    protected override async Task<bool> DoConclusionAsync(IWorkflowDataContext context,
        IWorkflowDataContext? scopedContext)
    {
        // The scoped context, which is null when the branch was skipped, is not inspected, so
        // conclusion succeeds in every case.
        return true;
    }

    /// <inheritdoc cref="TransactionScopeTaskBase.DoScopedAsync"/>
    protected override async Task<IWorkflowDataContext?> DoScopedAsync(IWorkflowDataContext context)
    {
        // The 'as bool?' conversion turns any non-boolean result into null, including null itself
        // or the text 'true', and null is treated like false.
        var result = ResolveExpression() as bool?;

        if (result == true)
        {
            // The context produced by running the children is handed back to the base class as the
            // scoped context.
            return await DoExecuteScopeBranchAsync(context);
        }

        // A false or non-boolean condition returns null without executing any child task.
        return null;
    }
}
