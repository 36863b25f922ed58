using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Enums;
using Jalvivex.Workflows.Contracts.Events;
using Jalvivex.Workflows.Tasks;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

/// <summary>
/// The workflow an editor holds and runs locally. Task events of the current workflow's start task
/// are passed on through <see cref="TaskEventRaised"/>.
/// </summary>
public sealed class EditorWorkflowRuntime : IDisposable
{
    private readonly ILoggerFactory _loggerFactory;
    private int _isExecuting;

    public EditorWorkflowRuntime(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public event EventHandler<WorkflowTaskEventArgs> TaskEventRaised;

    public IWorkflow Current { get; private set; }

    public bool IsExecuting => Volatile.Read(ref _isExecuting) == 1;

    /// <summary>Replaces the current workflow with a blank one.</summary>
    public IWorkflow Create() => Create(null, Guid.NewGuid(), WorkflowTriggerStrategy.Default, []);

    public IWorkflow Create(string name, Guid id, WorkflowTriggerStrategy triggerStrategy, IEnumerable<string> tags)
    {
        var workflow = new Workflow(_loggerFactory) { Name = name, Id = id, Tags = (tags ?? []).ToList() };
        workflow.SetTriggerStrategy(triggerStrategy);

        if (Current?.Task is StartTask previous)
        {
            previous.OnTaskEventRaised -= OnTaskEventRaised;
        }
        ((StartTask)workflow.Task).OnTaskEventRaised += OnTaskEventRaised;
        Current = workflow;
        return workflow;
    }

    /// <summary>A fresh workflow with the current one's name, id, trigger strategy and tags.</summary>
    public IWorkflow Rebuild() => Create(Current?.Name, Current?.Id ?? Guid.NewGuid(), Current?.GetTriggerStrategy() ?? WorkflowTriggerStrategy.Default, Current?.Tags);

    public async Task<IWorkflowDataContext> StartAsync(IWorkflowDataContext context, ILogger logger)
    {
        Interlocked.Exchange(ref _isExecuting, 1);
        try
        {
            return await Current.StartAsync(context);
        }
        finally
        {
            Interlocked.Exchange(ref _isExecuting, 0);
            logger.LogDebug("Workflow {Name} finished", Current?.Name);
        }
    }

    public async Task StopAsync(ILogger logger)
    {
        if (Current is not null)
        {
            await Current.StopAsync();
            logger.LogInformation("Workflow {Name} stopped", Current.Name);
        }
    }

    public Task StopIfRequiredAsync(ILogger logger) => IsExecuting ? StopAsync(logger) : Task.CompletedTask;

    private void OnTaskEventRaised(object sender, WorkflowTaskEventArgs e) => TaskEventRaised?.Invoke(sender, e);

    public void Dispose()
    {
        Current?.Dispose();
        Current = null;
    }
}
