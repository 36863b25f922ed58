using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Tasks;
using Jalvivex.Workflows.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Fluent;

/// <summary>
/// Extension methods for the fluent workflow builders, promoting a hand-written DSL for complex flows.
/// </summary>
public static class FluentWorkflowExtensions
{
    /// <summary>
    /// Appends a sequence of tasks linearly.
    /// </summary>
    /// <param name="builder">The current builder context.</param>
    /// <param name="tasks">The tasks to chain.</param>
    public static FluentWorkflowTaskBuilder Chain(this FluentWorkflowTaskBuilder builder, params IWorkflowTaskBase[] tasks)
    {
        // Each Do returns the builder for the newly added task, so each task attaches after the
        // previous one rather than all after the first. An empty array returns the original
        // builder.
        FluentWorkflowTaskBuilder current = builder;
        foreach (var t in tasks)
        {
            current = current.Do(t);
        }
        return current;
    }

    /// <summary>
    /// Repeats a task specific number of times, configuring each instance.
    /// <code>
    /// builder.Repeat&lt;MyTask&gt;(3, (t, i) => t.Id = i);
    /// </code>
    /// </summary>
    /// <typeparam name="TTask">The task type to instantiate.</typeparam>
    /// <param name="builder">The current builder context.</param>
    /// <param name="count">The number of repetitions.</param>
    /// <param name="configure">Configuration action, potentially using the index.</param>
    public static FluentWorkflowTaskBuilder Repeat<TTask>(this FluentWorkflowTaskBuilder builder, int count, Action<TTask, int> configure)
        where TTask : IWorkflowTaskBase, new()
    {
        FluentWorkflowTaskBuilder current = builder;
        // A count of zero or less adds nothing and returns the original builder. The index passed
        // to configure runs from 0 to count - 1.
        for (int i = 0; i < count; i++)
        {
            var t = new TTask();
            configure?.Invoke(t, i);
            current = current.Do(t);
        }
        return current;
    }

    /// <summary>
    /// Iterates over a collection of items, executing a task for each.
    /// <code>
    /// builder.ForEach&lt;LogTask, string&gt;(users, (t, u) => t.Message = u.Name);
    /// </code>
    /// </summary>
    /// <typeparam name="TTask">The task type.</typeparam>
    /// <typeparam name="TItem">The item type in the collection.</typeparam>
    /// <param name="builder">The current builder context.</param>
    /// <param name="items">The collection to iterate over.</param>
    /// <param name="configure">Configuration action for each item.</param>
    public static FluentWorkflowTaskBuilder ForEach<TTask, TItem>(this FluentWorkflowTaskBuilder builder, IEnumerable<TItem> items, Action<TTask, TItem> configure)
        where TTask : IWorkflowTaskBase, new()
    {
        FluentWorkflowTaskBuilder current = builder;
        // Items are enumerated once, in order, and each one produces a new task chained after the
        // previous one. A null items collection throws.
        foreach (var item in items)
        {
            var t = new TTask();
            configure?.Invoke(t, item);
            current = current.Do(t);
        }
        return current;
    }

    /// <summary>
    /// Executes tasks in parallel (structurally), configuring each instance.
    /// <code>
    /// builder.Parallel&lt;WorkerTask&gt;(3, (t, i) => t.Worker = i);
    /// </code>
    /// </summary>
    /// <typeparam name="TTask">The task type.</typeparam>
    /// <param name="builder">The current builder context.</param>
    /// <param name="count">The number of parallel tasks.</param>
    /// <param name="configure">Configuration action for each task.</param>
    public static FluentWorkflowTaskBuilder Parallel<TTask>(this FluentWorkflowTaskBuilder builder, int count, Action<TTask, int> configure)
        where TTask : IWorkflowTaskBase, new()
    {
        // All tasks are added as branches of the same builder, which is then returned unchanged,
        // so a following call continues from the parent and not from a branch. Whether branches
        // actually run concurrently depends on AddBranchTask.
        for (int i = 0; i < count; i++)
        {
            var t = new TTask();
            configure?.Invoke(t, i);
            builder.AddBranchTask(t);
        }
        return builder;
    }

    /// <summary>
    /// Groups a set of tasks together (currently structural/documentational or scoping).
    /// <code>
    /// builder.Group("Setup", b => b.Do&lt;LogTask&gt;(t => t.Message = "Init").Do&lt;SetTask&gt;(t => ...));
    /// </code>
    /// </summary>
    /// <param name="builder">The current builder context.</param>
    /// <param name="groupName">Name of the group (applied as a marker or to a context).</param>
    /// <param name="configure">Action to configure tasks in the group.</param>
    public static FluentWorkflowTaskBuilder Group(this FluentWorkflowTaskBuilder builder, string groupName, Action<FluentWorkflowTaskBuilder> configure)
    {
        // A StartTask named after the group is added as a marker, and the fragment is then applied
        // to the builder for that marker, so the group's tasks hang off it.
        return builder.Do<StartTask>(t => t.Name = groupName).Apply(configure);
    }

    /// <summary>
    /// Applies a reusable configuration fragment to the workflow builder.
    /// </summary>
    public static FluentWorkflowTaskBuilder Apply(this FluentWorkflowTaskBuilder builder, Action<FluentWorkflowTaskBuilder> configure)
    {
        // The same builder is returned whatever the fragment chains, so anything the fragment
        // appends does not move the caller's position.
        configure?.Invoke(builder);
        return builder;
    }

    /// <summary>
    /// Conditionally executes a fragment.
    /// <code>
    /// builder.When(isProduction, b => b.Print("Prod Mode"));
    /// </code>
    /// </summary>
    /// <param name="builder">The current builder context.</param>
    /// <param name="condition">Boolean condition.</param>
    /// <param name="configure">Configuration action to run if true.</param>
    public static FluentWorkflowTaskBuilder When(this FluentWorkflowTaskBuilder builder, bool condition, Action<FluentWorkflowTaskBuilder> configure)
    {
        // The condition is evaluated once at build time, not at run time. For a run-time branch,
        // use If.
        if (condition)
        {
            configure?.Invoke(builder);
        }
        return builder;
    }

    /// <summary>
    /// Conditionally executes one of two fragments (If/Else).
    /// </summary>
    /// <param name="builder">The current builder context.</param>
    /// <param name="condition">Boolean condition.</param>
    /// <param name="whenTrue">Configuration if true.</param>
    /// <param name="whenFalse">Configuration if false.</param>
    public static FluentWorkflowTaskBuilder When(this FluentWorkflowTaskBuilder builder, bool condition, Action<FluentWorkflowTaskBuilder> whenTrue, Action<FluentWorkflowTaskBuilder> whenFalse)
    {
        // Only one fragment runs, and either may be null; both return the original builder.
        if (condition)
        {
            whenTrue?.Invoke(builder);
        }
        else
        {
            whenFalse?.Invoke(builder);
        }
        return builder;
    }

    /// <summary>
    /// Conditionally adds a task.
    /// <code>
    /// builder.DoIf&lt;LogTask&gt;(shouldLog, t => t.Message = "Debug");
    /// </code>
    /// </summary>
    /// <typeparam name="TTask">The task type.</typeparam>
    /// <param name="builder">The current builder context.</param>
    /// <param name="condition">Boolean condition.</param>
    /// <param name="configure">Configuration action.</param>
    public static FluentWorkflowTaskBuilder DoIf<TTask>(this FluentWorkflowTaskBuilder builder, bool condition, Action<TTask>? configure = null) where TTask : IWorkflowTaskBase, new()
    {
        // When false, nothing is created or configured and the chain stays at the current builder.
        if (!condition) return builder;
        return builder.Do(configure);
    }

    /// <summary>
    /// Adds a task if condition is met (alias for DoIf).
    /// </summary>
    /// <typeparam name="TTask">The task type.</typeparam>
    /// <param name="builder">The current builder context.</param>
    /// <param name="condition">Boolean condition.</param>
    /// <param name="configure">Configuration action.</param>
    public static FluentWorkflowTaskBuilder AddTaskIf<TTask>(this FluentWorkflowTaskBuilder builder, bool condition, Action<TTask>? configure = null) where TTask : IWorkflowTaskBase, new()
    {
        return builder.DoIf(condition, configure);
    }

    /// <summary>
    /// Applies common scoping configuration.
    /// <code>
    /// builder.WithScoping(useGlobal: true);
    /// </code>
    /// </summary>
    /// <param name="builder">The current builder context.</param>
    /// <param name="useGlobal">Whether to use the global variable space.</param>
    /// <param name="inputFromParent">Whether to inherit input from parent scope.</param>
    /// <param name="outputToParent">Whether to publish output to parent scope.</param>
    public static FluentWorkflowTaskBuilder WithScoping(this FluentWorkflowTaskBuilder builder, bool useGlobal = false, bool inputFromParent = false, bool outputToParent = false)
    {
        // Each flag only switches its option on; false leaves any earlier setting as it is.
        if (useGlobal) builder.UseGlobalVariableSpace();
        if (inputFromParent) builder.UseParentScopeForInput();
        if (outputToParent) builder.UseParentScopeForOutput();
        return builder;
    }

    /// <summary>
    /// Sets the name of the current task context.
    /// <code>
    /// builder.WithName("My Custom Task");
    /// </code>
    /// </summary>
    /// <param name="builder">The current builder context.</param>
    /// <param name="name">The new name.</param>
    public static FluentWorkflowTaskBuilder WithName(this FluentWorkflowTaskBuilder builder, string name)
    {
        // Renames the task this builder wraps, not the workflow; the workflow-level WithName is a
        // separate method.
        builder.Configure<IWorkflowTaskBase>(t => t.Name = name);
        return builder;
    }

    /// <summary>
    /// Logs a debug message (alias for Print in Gray).
    /// <code>
    /// builder.Debug("Debugging information");
    /// </code>
    /// </summary>
    /// <param name="builder">The current builder context.</param>
    /// <param name="message">The message to print.</param>
    /// <param name="color">Optional color override.</param>
    public static FluentWorkflowTaskBuilder Debug(this FluentWorkflowTaskBuilder builder, string message, ConsoleColor? color = null)
    {
        // Gray is used only when no colour is given.
        return builder.Print(message, color ?? ConsoleColor.Gray);
    }

    // --- Extensions on Workflow Builder forwarding to Tasks ---

    /// <summary>
    /// Executes the configured workflow synchronously.
    /// </summary>
    /// <param name="builder">The workflow builder.</param>
    public static IWorkflowDataContext Run(this FluentWorkflowBuilder builder) => builder.Execute();

    /// <summary>
    /// Executes the configured workflow asynchronously.
    /// </summary>
    /// <param name="builder">The workflow builder.</param>
    public static Task<IWorkflowDataContext> RunAsync(this FluentWorkflowBuilder builder) => builder.ExecuteAsync();

    /// <summary>
    /// Appends a sequence of tasks linearly (Workflow Builder extension).
    /// </summary>
    /// <param name="builder">The workflow builder.</param>
    /// <param name="tasks">The tasks to chain.</param>
    public static FluentWorkflowTaskBuilder Chain(this FluentWorkflowBuilder builder, params IWorkflowTaskBase[] tasks)
    {
        // Throws InvalidOperationException through SetupTasks if no root task has been set.
        return builder.SetupTasks().Chain(tasks);
    }

    /// <summary>
    /// Groups a set of tasks together (Workflow Builder extension).
    /// </summary>
    /// <param name="builder">The workflow builder.</param>
    /// <param name="groupName">Name of the group.</param>
    /// <param name="configure">Configuration action.</param>
    public static FluentWorkflowTaskBuilder Group(this FluentWorkflowBuilder builder, string groupName, Action<FluentWorkflowTaskBuilder> configure)
    {
        return builder.SetupTasks().Group(groupName, configure);
    }

    /// <summary>
    /// Repeats a task a specific number of times (Workflow Builder extension).
    /// </summary>
    /// <typeparam name="TTask">The task type.</typeparam>
    /// <param name="builder">The workflow builder.</param>
    /// <param name="count">The number of repetitions.</param>
    /// <param name="configure">Configuration action.</param>
    public static FluentWorkflowTaskBuilder Repeat<TTask>(this FluentWorkflowBuilder builder, int count, Action<TTask, int> configure) where TTask : IWorkflowTaskBase, new()
    {
        return builder.SetupTasks().Repeat<TTask>(count, configure);
    }

    /// <summary>
    /// Loops over items calling a task for each one (Workflow Builder extension).
    /// </summary>
    /// <typeparam name="TTask">The task type.</typeparam>
    /// <typeparam name="TItem">The item type in the collection.</typeparam>
    /// <param name="builder">The workflow builder.</param>
    /// <param name="items">The collection to iterate over.</param>
    /// <param name="configure">Configuration action.</param>
    public static FluentWorkflowTaskBuilder ForEach<TTask, TItem>(this FluentWorkflowBuilder builder, IEnumerable<TItem> items, Action<TTask, TItem> configure) where TTask : IWorkflowTaskBase, new()
    {
        return builder.SetupTasks().ForEach(items, configure);
    }
}
