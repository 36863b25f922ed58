/*
 * Branches a workflow on one boolean. Children[0] is the THEN branch and Children[1] the ELSE
 * branch, and only the chosen one is executed. The condition comes from the Condition expression
 * or, when that is blank, from the default boolean input. Before running a branch, the task marks
 * the other branch and its descendants as cancelled, so DoAsync and ExecuteElse both depend on
 * that two-slot layout, which ResetTasks restores with two EmptyTask placeholders. ErrorsAsElse
 * lets an exception raised inside the try block be answered by running the ELSE branch.
 */
using System.ComponentModel;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Tasks;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks;

/// <summary>
/// A task that executes its THEN-tasks only if the expression is true otherwise the ELSE-branch is executed
/// </summary>
[WorkflowTaskCategory("Core", "Logical", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Directions.png",
    ContentProperty = "Condition")]
[Description("A task that executes its THEN-tasks only if the expression is true otherwise the ELSE-branch is executed")]
[WorkflowTaskInputDefinition(typeof(bool), Description = "The condition to check", IsDefault = true,
    IsOptional = true)]
public sealed class ConditionQueryTask : ExpressionWorkflowTaskBase
{
    /// <summary>
    /// The boolean expression to evaluate. If true, the THEN-branch is executed, otherwise the ELSE-branch.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Condition")]
    [Description("The boolean expression to evaluate. If true the THEN-branch is executed, otherwise the ELSE-branch.")]
    public string Condition
    {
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
    /// A switch to indicate if we treat errors as the ELSE path.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Treat errors as ELSE")]
    [Description("If an error occurs, the ELSE branch will be executed.")]
    public bool ErrorsAsElse
    {
        get => _errorsAsElse;
        set => SetField(ref _errorsAsElse, value);
    }

    /// <summary>
    /// Backing field for ErrorsAsElse. The default false means every exception in DoAsync is
    /// rethrown.
    /// </summary>
    private bool _errorsAsElse = false;

    /// <summary>
    /// Creates a new instance of <see cref="ConditionQueryTask"/>.
    /// </summary>
    public ConditionQueryTask()
    {
        // Set before any run. DoAsync and ExecuteElse cancel the branch not taken themselves,
        // using MarkAsCancelled and CancelChildrenOf.
        this.DoNotAutoCancelChildren = true;
        Name = "Condition Query Task";
    }

    /// <inheritdoc />
    protected override async Task<bool> DoAsync(IWorkflowDataContext context)
    {
        try
        {
            // A Condition made only of whitespace counts as blank, and the boolean input is read
            // instead.
            var condition = !string.IsNullOrWhiteSpace(Condition)
                ? ResolveExpression<bool>()
                : GetInput<bool>(context);

            if (!condition)
            {
                // With zero or one child there is no ELSE branch, so a false condition ends the
                // task without running or cancelling anything.
                if (Children.Count > 1)
                {
                    await ExecuteElse(context);
                    return false;
                }

                return false;
            }

            // Logged only once the THEN path is chosen, so the log shows which branch ran.
            Logger.LogDebug("[{Task}] Condition: THEN", this);

            // A true condition with no children runs nothing and falls through to the final
            // return.
            if (Children.Count > 0)
            {
                if (Children.Count > 1)
                {
                    // The ELSE branch and everything under it are marked cancelled before the THEN
                    // branch starts.
                    var elseTask = Children[1];

                    elseTask.MarkAsCancelled();
                    CancelChildrenOf(elseTask);
                }
                
                // Both flags are false here and in ExecuteElse, so the two branches are executed
                // the same way and differ only in which child is chosen.
                await DoExecuteChildTask(context, Children[0], registerAsPendingTask: false, markCancelledChildsAsSkipped: false);
            }
        }
        catch (Exception exception)
        {
            // With ErrorsAsElse set and an ELSE branch present, ExecuteElse runs that branch and
            // returns false, so the exception is not rethrown and the task returns false. With no
            // ELSE branch, ExecuteElse returns true and execution reaches the rethrow. With
            // ErrorsAsElse off, every exception is rethrown.
            if (ErrorsAsElse)
            {
                if (!await ExecuteElse(context))
                {
                    return false;
                }
            }

            // A bare throw keeps the original exception and its stack trace.
            throw;
        }

        // Every path that finishes without an exception returns false, whichever branch ran.
        return false;
    }

    /// <summary>
    /// Executes the ELSE branch
    /// </summary>
    /// <returns>True if there is no else branch, returns false otherwise.</returns>
    private async Task<bool> ExecuteElse(IWorkflowDataContext context)
    {
        if (Children.Count > 1)
        {
            Logger.LogDebug("[{Task}] Condition: ELSE", this);

            //
            // Cancel the then branch
            //
            var thenTask = Children[0];

            // This mirrors the THEN path: the THEN child and its descendants are cancelled before
            // the ELSE child is executed.
            thenTask.MarkAsCancelled();
            CancelChildrenOf(thenTask);

            await DoExecuteChildTask(context, Children[1], registerAsPendingTask: false,
                markCancelledChildsAsSkipped: false);
            return false;
        }

        // True signals that no ELSE branch exists; the catch block in DoAsync uses this to decide
        // whether to rethrow.
        return true;
    }

    /// <inheritdoc />
    protected override Task<bool> DoSetupAsync() => Task.FromResult(true);

    /// <inheritdoc />
    protected override Task<bool> DoTearDownAsync() => Task.FromResult(true);

    /// <summary>
    /// Adds a task to the THEN-branch.
    /// </summary>
    public void AddThenTask(IWorkflowTaskBase task) => this.Children[0] = task as WorkflowTaskBase;

    /// <summary>
    /// Adds a task to the ELSE-branch.
    /// </summary>
    public void AddElseTask(IWorkflowTaskBase task) => this.Children[1] = task as WorkflowTaskBase;

    /// <summary>
    /// Resets both tasks.
    /// </summary>
    public void ResetTasks()
    {
        // Clearing first leaves exactly two children afterwards. AddThenTask and AddElseTask need
        // that layout, because they overwrite indexes 0 and 1 instead of adding.
        Children.Clear();
        Children.Add(new EmptyTask());
        Children.Add(new EmptyTask());
    }
}
