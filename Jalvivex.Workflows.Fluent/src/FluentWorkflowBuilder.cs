using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Tasks;
using Jalvivex.Workflows.Contracts.Triggers;
using Jalvivex.Workflows.Tasks;
using Jalvivex.Workflows.Triggers;
using System;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Fluent;

/// <summary>
/// Entry point for building workflows. Represents the workflow-level configuration.
/// </summary>
public class FluentWorkflowBuilder
{
    private readonly FluentWorkflowSettings _settings;

    /// <summary>
    /// The settings must already hold a workflow; every member dereferences Workflow with no null
    /// check.
    /// </summary>
    internal FluentWorkflowBuilder(FluentWorkflowSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Sets the name of the workflow.
    /// </summary>
    /// <param name="name">The workflow name.</param>
    public FluentWorkflowBuilder WithName(string name)
    {
        // The name goes both on the workflow and on the settings copy, so each setter call must
        // keep the two in step.
        _settings.Workflow.Name = name;
        _settings.WorkflowName = name;
        return this;
    }

    /// <summary>
    /// Adds tags to the workflow for classification and filtering.
    /// </summary>
    /// <param name="tags">The tags to add.</param>
    public FluentWorkflowBuilder WithTags(params string[] tags)
    {
        // A null tags array throws here; tags already present are skipped, so repeated calls never
        // add a duplicate.
        foreach (var tag in tags)
        {
            if (!_settings.Workflow.Tags.Contains(tag))
            {
                _settings.Workflow.Tags.Add(tag);
            }
        }
        return this;
    }

    /// <summary>
    /// Configures the underlying workflow using the provided action.
    /// </summary>
    /// <param name="configure">Action to configure the workflow.</param>
    public FluentWorkflowBuilder ConfigureWorkflow(Action<IWorkflow> configure)
    {
        // A null action is a no-op, so the builder can still be chained.
        configure?.Invoke(_settings.Workflow);
        return this;
    }

    /// <summary>
    /// Adds a trigger that executes the workflow only once.
    /// </summary>
    public FluentWorkflowBuilder TriggerOnce()
    {
        // The returned task is not awaited, so a trigger add that completes asynchronously or
        // fails goes unobserved by this chain.
        _settings.Workflow.AddTriggerAsync(new OneTimeTrigger());
        return this;
    }

    /// <summary>
    /// Adds a periodic trigger that executes the workflow repeatedly.
    /// </summary>
    /// <param name="interval">The time interval between executions.</param>
    /// <param name="tolerance">Optional tolerance window for execution timing.</param>
    public FluentWorkflowBuilder TriggerPeriodic(TimeSpan interval, TimeSpan? tolerance = null)
    {
        // Both values are truncated to whole milliseconds and cast to int, so an interval beyond
        // about 24.8 days overflows. A null tolerance becomes 0 ms; for example 1.5 s with no
        // tolerance gives Interval 1500 and Tolerance 0.
        _settings.Workflow.AddTriggerAsync(new TimedTrigger { Interval = (int)interval.TotalMilliseconds, Tolerance = (int)(tolerance ?? TimeSpan.Zero).TotalMilliseconds });
        return this;
    }

    /// <summary>
    /// Adds a cron-based trigger.
    /// </summary>
    /// <param name="cronExpression">The cron expression defining the schedule.</param>
    /// <param name="name">Optional name for the trigger.</param>
    public FluentWorkflowBuilder TriggerOnSchedule(string cronExpression, string? name = null)
    {
        // Without a name, the trigger is labelled from the expression, for example "Cron: 0 * * *
        // *".
        var trigger = new CronTrigger
        {
            CronExpression = cronExpression
        };
        ((WorkflowTaskBase)trigger).Name = name ?? $"Cron: {cronExpression}";
        _settings.Workflow.AddTriggerAsync(trigger);
        return this;
    }

    /// <summary>
    /// Adds a file watcher trigger.
    /// </summary>
    /// <param name="path">The path to watch.</param>
    /// <param name="filter">Optional filter for file names (supports wildcards).</param>
    /// <param name="name">Optional name for the trigger.</param>
    public FluentWorkflowBuilder TriggerOnFileChange(string path, string filter = "*.*", string? name = null)
    {
        // Without a name, the label is built from the watched path; the filter defaults to every
        // file. A file created or changed in the folder starts the run.
        var trigger = new FileTrigger
        {
            Path = path,
            Filter = filter,
            OnCreateEventEnabled = true,
            OnChangeEventEnabled = true
        };
        ((WorkflowTaskBase)trigger).Name = name ?? $"File Watch: {path}";
        _settings.Workflow.AddTriggerAsync(trigger);
        return this;
    }

    /// <summary>
    /// Adds a custom trigger instance.
    /// </summary>
    /// <param name="trigger">The trigger instance to add.</param>
    public FluentWorkflowBuilder AddTrigger(IWorkflowTaskTriggerBase trigger)
    {
        // The trigger is passed through unchanged, and the add call is not awaited.
        _settings.Workflow.AddTriggerAsync(trigger);
        return this;
    }

    /// <summary>
    /// Creates and adds a trigger of the specified type.
    /// </summary>
    /// <typeparam name="TTrigger">The trigger type.</typeparam>
    /// <param name="configure">Optional action to configure the trigger.</param>
    public FluentWorkflowBuilder AddTrigger<TTrigger>(Action<TTrigger>? configure = null) where TTrigger : IWorkflowTaskTriggerBase, new()
    {
        // Configuration runs before the trigger is attached, so the workflow only ever sees the
        // configured instance.
        var trigger = new TTrigger();
        configure?.Invoke(trigger);
        _settings.Workflow.AddTriggerAsync(trigger);
        return this;
    }

    /// <summary>
    /// Removes a specific trigger instance.
    /// </summary>
    /// <param name="trigger">The trigger to remove.</param>
    public FluentWorkflowBuilder RemoveTrigger(IWorkflowTaskTriggerBase trigger)
    {
        // The remove call is not awaited, so it may still be pending when the next call in the
        // chain runs.
        _settings.Workflow.RemoveTriggerAsync(trigger);
        return this;
    }

    /// <summary>
    /// Each call wraps the workflow's current root task, so the root-level shortcuts below add to
    /// whatever root exists at the time of the call.
    /// </summary>
    private FluentWorkflowTaskBuilder RootTaskBuilder()
    {
        return new FluentWorkflowTaskBuilder(this, _settings, _settings.Workflow.Task);
    }

    // --- Task Builder Access ---

    /// <summary>
    /// Starts building the workflow's root task.
    /// </summary>
    /// <typeparam name="TTask">The type of the root task.</typeparam>
    /// <param name="configure">Optional action to configure the root task.</param>
    public FluentWorkflowTaskBuilder Do<TTask>(Action<TTask>? configure = null) where TTask : IWorkflowTaskBase, new()
        => RootTaskBuilder().Do(configure);

    /// <summary>
    /// Starts building with a pre-created task instance.
    /// </summary>
    /// <param name="task">The task instance to use as root.</param>
    public FluentWorkflowTaskBuilder Do(IWorkflowTaskBase task)
        => RootTaskBuilder().Do(task);

    /// <summary>
    /// Adds a task that prints text to the console.
    /// </summary>
    /// <param name="text">The text to print.</param>
    /// <param name="color">Optional text color.</param>
    /// <param name="name">Optional task name.</param>
    public FluentWorkflowTaskBuilder Print(string text, ConsoleColor? color = null, string? name = null)
        => RootTaskBuilder().Print(text, color, name);

    /// <summary>
    /// Adds a task that prints the result of an expression to the console.
    /// </summary>
    /// <param name="expression">The expression to evaluate and print.</param>
    /// <param name="color">Optional text color.</param>
    /// <param name="name">Optional task name.</param>
    public FluentWorkflowTaskBuilder PrintExpression(string expression, ConsoleColor? color = null, string? name = null)
        => RootTaskBuilder().PrintExpression(expression, color, name);

    /// <summary>
    /// Adds a task that sets a variable to the value of an expression.
    /// </summary>
    /// <param name="variableName">The name of the variable to set.</param>
    /// <param name="expression">The expression defining the value.</param>
    /// <param name="name">Optional task name.</param>
    public FluentWorkflowTaskBuilder SetVariable(string variableName, string expression, string? name = null)
        => RootTaskBuilder().SetVariable(variableName, expression, name);

    /// <summary>
    /// Alias for SetVariable.
    /// </summary>
    public FluentWorkflowTaskBuilder Set(string variableName, string expression, string? name = null)
        => RootTaskBuilder().Set(variableName, expression, name);

    /// <summary>
    /// Adds a task that sets a variable to a literal text value.
    /// </summary>
    /// <param name="variableName">The name of the variable to set.</param>
    /// <param name="text">The literal text value.</param>
    /// <param name="name">Optional task name.</param>
    public FluentWorkflowTaskBuilder SetValue(string variableName, string text, string? name = null)
        => RootTaskBuilder().SetValue(variableName, text, name);

    /// <summary>
    /// Adds a task that reads content from a file.
    /// </summary>
    /// <param name="filePath">Path to the file to read.</param>
    /// <param name="outputVariable">Variable to store the file content.</param>
    /// <param name="name">Optional task name.</param>
    public FluentWorkflowTaskBuilder ReadFile(string filePath, string? outputVariable = null, string? name = null)
        => RootTaskBuilder().ReadFile(filePath, outputVariable, name);

    /// <summary>
    /// Adds a task that reads from a file path determined by an expression.
    /// </summary>
    public FluentWorkflowTaskBuilder ReadFileExpression(string expression, string? outputVariable = null, string? name = null)
        => RootTaskBuilder().ReadFileExpression(expression, outputVariable, name);

    /// <summary>
    /// Adds a task that writes content to a file.
    /// </summary>
    public FluentWorkflowTaskBuilder WriteFile(string filePath, string? inputVariable = null, bool append = false, string? name = null)
        => RootTaskBuilder().WriteFile(filePath, inputVariable, append, name);

    /// <summary>
    /// Adds a task that writes to a file path determined by an expression.
    /// </summary>
    public FluentWorkflowTaskBuilder WriteFileExpression(string expression, string? inputVariable = null, bool append = false, string? name = null)
        => RootTaskBuilder().WriteFileExpression(expression, inputVariable, append, name);

    /// <summary>
    /// Downloads a file from a URL.
    /// </summary>
    /// <param name="url">The URL of the file to download.</param>
    /// <param name="outputVariable">The variable to store the downloaded file stream.</param>
    /// <param name="userName">Optional username for authentication.</param>
    /// <param name="password">Optional password for authentication.</param>
    /// <param name="name">Optional task name.</param>
    public FluentWorkflowTaskBuilder DownloadFile(string url, string? outputVariable = null, string? userName = null, string? password = null, string? name = null)
        => RootTaskBuilder().DownloadFile(url, outputVariable, userName, password, name);

    /// <summary>
    /// Downloads a file from a URL determined by an expression.
    /// </summary>
    public FluentWorkflowTaskBuilder DownloadFileExpression(string expression, string? outputVariable = null, string? userName = null, string? password = null, string? name = null)
        => RootTaskBuilder().DownloadFileExpression(expression, outputVariable, userName, password, name);

    /// <summary>
    /// Adds a task that waits for a specified duration.
    /// </summary>
    /// <param name="duration">The duration to wait.</param>
    /// <param name="name">Optional task name.</param>
    public FluentWorkflowTaskBuilder Wait(TimeSpan duration, string? name = null)
        => RootTaskBuilder().Wait(duration, name);

    /// <summary>
    /// Adds a conditional decision task.
    /// </summary>
    /// <param name="expression">The boolean expression to evaluate.</param>
    /// <param name="then">Action to configure the "Then" branch.</param>
    /// <param name="else">Action to configure the "Else" branch.</param>
    /// <param name="name">Optional task name.</param>
    public FluentWorkflowTaskBuilder If(string expression, Action<FluentWorkflowTaskBuilder> then, Action<FluentWorkflowTaskBuilder>? @else = null, string? name = null)
        => RootTaskBuilder().If(expression, then, @else, name);

    /// <summary>
    /// Adds a switch-case task.
    /// </summary>
    /// <param name="configure">Action to configure cases within the switch.</param>
    /// <param name="name">Optional task name.</param>
    public FluentWorkflowTaskBuilder Switch(Action<SwitchBuilder> configure, string? name = null)
        => RootTaskBuilder().Switch(configure, name);

    /// <summary>
    /// Adds a loop task that repeats based on an expression.
    /// </summary>
    /// <param name="expression">The condition for looping.</param>
    /// <param name="body">Action to configure the loop body.</param>
    /// <param name="name">Optional task name.</param>
    public FluentWorkflowTaskBuilder Loop(string expression, Action<FluentWorkflowTaskBuilder> body, string? name = null)
        => RootTaskBuilder().Loop(expression, body, name);

    /// <summary>
    /// Adds a ForEach loop task that iterates over a collection.
    /// </summary>
    /// <param name="collectionExpression">Expression resolving to the collection.</param>
    /// <param name="body">Body of the loop.</param>
    /// <param name="elementVariableName">Name for the loop variable.</param>
    /// <param name="name">Optional task name.</param>
    public FluentWorkflowTaskBuilder ForEach(string collectionExpression, Action<FluentWorkflowTaskBuilder> body, string? elementVariableName = null, string? name = null)
        => RootTaskBuilder().ForEach(collectionExpression, body, elementVariableName, name);

    /// <summary>
    /// Adds an async task to offload execution.
    /// </summary>
    /// <param name="name">Task name.</param>
    /// <param name="useThreadPool">Whether to use thread pool.</param>
    public FluentWorkflowTaskBuilder Async(string name = null, bool useThreadPool = true)
        => RootTaskBuilder().Async(name, useThreadPool);

    /// <summary>
    /// Adds a throttle task to limit execution frequency.
    /// </summary>
    public FluentWorkflowTaskBuilder Throttle(TimeSpan interval, Action<FluentWorkflowTaskBuilder> body, string persistenceId = null, string name = null)
        => RootTaskBuilder().Throttle(interval, body, persistenceId, name);

    /// <summary>
    /// Adds an OnChange task that executes when a value changes.
    /// </summary>
    public FluentWorkflowTaskBuilder OnChange(string expression, Action<FluentWorkflowTaskBuilder> body, string persistenceId = null, string name = null)
        => RootTaskBuilder().OnChange(expression, body, persistenceId, name);

    /// <summary>
    /// Sets the root task of the workflow from the instance.
    /// </summary>
    /// <param name="task">The task instance.</param>
    public FluentWorkflowTaskBuilder AddTask(IWorkflowTaskBase task)
    {
        // This replaces any existing root task rather than appending to it, and the returned
        // builder is scoped to the new task.
        _settings.Workflow.Task = task;
        return new FluentWorkflowTaskBuilder(this, _settings, task);
    }

    /// <summary>
    /// Sets the root task of the workflow by creating a specific type.
    /// </summary>
    public FluentWorkflowTaskBuilder AddTask<TTask>(Action<TTask>? configure = null) where TTask : IWorkflowTaskBase, new()
    {
        // Configuration runs before the task becomes the root, so the workflow never holds a
        // half-configured root.
        var task = new TTask();
        configure?.Invoke(task);
        _settings.Workflow.Task = task;
        return new FluentWorkflowTaskBuilder(this, _settings, task);
    }

    /// <summary>
    /// Starts intricate task definition on an already defined root task.
    /// </summary>
    public FluentWorkflowTaskBuilder SetupTasks()
    {
        // Chaining needs an existing root; the workflow-level Chain, Group, Repeat and ForEach
        // helpers rely on this check.
        if (_settings.Workflow.Task == null)
            throw new System.InvalidOperationException("No root task exists. Use AddTask() first.");
        return new FluentWorkflowTaskBuilder(this, _settings, _settings.Workflow.Task);
    }

    /// <summary>
    /// Removes a task from the root.
    /// </summary>
    public FluentWorkflowBuilder RemoveTask(IWorkflowTaskBase task)
    {
        // The remove call is not awaited.
        _settings.Workflow.RemoveTaskAsync(task);
        return this;
    }

    // --- Core Methods ---

    /// <summary>
    /// Builds and returns the configured workflow.
    /// </summary>
    public IWorkflow Build() => _settings.Workflow;

    /// <summary>
    /// Returns the workflow instance.
    /// </summary>
    public IWorkflow Get() => _settings.Workflow;
    /// <summary>
    /// Persists the workflow to a string.
    /// </summary>
    /// <param name="isSnapshot">Whether to save a snapshot.</param>
    public string Persist(bool isSnapshot = false) => _settings.Workflow.Save(isSnapshot);

    /// <summary>
    /// Executes the workflow synchronously.
    /// </summary>
    /// <param name="initialContext">Optional initial context.</param>
    public IWorkflowDataContext Execute(IWorkflowDataContext initialContext = null)
        => _settings.Workflow.StartAsync(initialContext, false).GetAwaiter().GetResult();

    /// <summary>
    /// Executes the workflow asynchronously.
    /// </summary>
    /// <param name="initialContext">Optional initial context.</param>
    /// <param name="overrideDefaultGlobalVariableSpace">Whether to use global variable space.</param>
    public async Task<IWorkflowDataContext> ExecuteAsync(IWorkflowDataContext initialContext = null, bool overrideDefaultGlobalVariableSpace = false)
        => await _settings.Workflow.StartAsync(initialContext, overrideDefaultGlobalVariableSpace);

    /// <summary>
    /// Starts the workflow asynchronously.
    /// </summary>
    public async Task<IWorkflowDataContext> StartAsync(IWorkflowDataContext initialContext = null)
        => await _settings.Workflow.StartAsync(initialContext, false);

    /// <summary>
    /// Stops the workflow asynchronously.
    /// </summary>
    public async Task StopAsync()
        => await _settings.Workflow.StopAsync();

    /// <summary>
    /// Pauses the workflow asynchronously.
    /// </summary>
    public async Task<string> PauseAsync()
        => await _settings.Workflow.PauseAsync();

    /// <summary>
    /// Resumes the workflow asynchronously.
    /// </summary>
    /// <param name="stateJson">The JSON state to resume from.</param>
    public async Task ResumeAsync(string stateJson)
        => await _settings.Workflow.ResumeAsync(stateJson);

    /// <summary>
    /// Checks if the workflow has completed.
    /// </summary>
    public bool HasCompleted() => _settings.Workflow.CheckHasCompleted();

    /// <summary>
    /// Disposes the workflow resources.
    /// </summary>
    public void Dispose() => ((IDisposable)_settings.Workflow)?.Dispose();
}
