/*
 * Fires the workflow on a Quartz cron schedule by giving each trigger instance its own Quartz
 * scheduler. Setup creates and starts the scheduler and stores this trigger in the scheduler
 * context under "task". Enabling builds a job and a cron trigger from CronExpression and stores
 * the workflow data context under "workflowcontext". On each firing Quartz runs CronTriggerJob,
 * which reads both entries back from that shared context and calls Trigger, and Trigger records
 * the firing time as output before handing on to the base class. Setup must run before enabling,
 * and teardown shuts the scheduler down and drops it.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using CronExpressionDescriptor;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Impl;
using Quartz.Logging;

namespace Jalvivex.Workflows.Triggers;

/// <summary>
///     <see cref="CronTrigger" />
///     class.<br />
/// </summary>
[WorkflowTaskOutputDefinition(typeof(DateTimeOffset), Description = "Emits the timestamp of the point where the trigger event is fired.",IsDefault = true)]
[WorkflowTaskCategory("Core Triggers")]
[Description("Triggers a workflow based on a QUARTZ cron expression schedule. The cron expression defines the schedule for when the trigger will fire.")]
public sealed class CronTrigger : WorkflowTaskPeriodicTriggerBase
{
    private IScheduler _scheduler;
    private StdSchedulerFactory _schedulerFactory;
    /// <summary>
    /// Quartz expressions have seven fields starting with seconds, so the seconds field 0/10 makes
    /// the default fire every ten seconds.
    /// </summary>
    private string _cronExpression = "0/10 0/1 * 1/1 * ? *";

    [Category("0 - Task Specific")]
    [DisplayName("Cron Expression (QUARTZ)")]
    [Description("Defines the cron expression for this trigger by using the QUARTZ format")]
    public string CronExpression
    {
        get => _cronExpression;
        set => SetField(ref _cronExpression, value);
    }

    public CronTrigger()
    {
        Name = "Cron Trigger";
    }

    protected override async Task<bool> DoSetupAsync()
    {
        try
        {
            // Configure Quartz logging with Microsoft.Extensions.Logging
            LogContext.SetCurrentLogProvider(GetLoggerFactory());
            
            // The instance name gets a fresh Guid because the factory hands back an already
            // registered scheduler of the same name, so two triggers with the same Identifier
            // would otherwise share one scheduler.
            _schedulerFactory = new StdSchedulerFactory(new NameValueCollection
            {
                ["quartz.scheduler.instanceName"] = $"CronTrigger-{Identifier}-{Guid.NewGuid():N}"
            });
            _scheduler = await _schedulerFactory.GetScheduler().ConfigureAwait(false);
            
            // A null scheduler is only logged here; DoEnableAsync later finds it null and declines
            // to enable.
            if (_scheduler != null)
            {
                // Quartz, not this class, creates CronTriggerJob, so the scheduler context is the
                // only route by which the job reaches this instance.
                _scheduler.Context.Put("task", this);
                await _scheduler.Start(CancellationToken).ConfigureAwait(false);
                Logger.LogDebug("Scheduler started for cron trigger: {CronExpression}", CronExpression);
            }
            else
            {
                Logger.LogError("Failed to create scheduler for cron trigger");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error setting up cron trigger: {ErrorMessage}", ex.Message);
            // Rethrowing after logging lets the caller see the setup failure instead of a silently
            // inactive trigger.
            throw;
        }

        return false;
    }

    protected override Task<bool> DoTearDownAsync()
    {
        try
        {
            // The property pattern is false for a null scheduler, so teardown without a successful
            // setup skips shutdown and only clears the fields.
            if (_scheduler is { IsShutdown: false })
            {
                // The method is not async, so the shutdown is waited for by blocking on its
                // result.
                _scheduler.Shutdown(CancellationToken).GetAwaiter().GetResult();
                Logger.LogDebug("Scheduler shutdown completed");
            }
            
            _scheduler = null;
            _schedulerFactory = null;
        }
        catch (Exception ex)
        {
            // Shutdown errors are logged and swallowed so teardown does not throw; in that case
            // the fields stay set because the clearing lines are skipped.
            Logger.LogWarning(ex, "Error during scheduler shutdown: {ErrorMessage}", ex.Message);
        }

        return Task.FromResult(false);
    }

    protected override async Task<bool> DoEnableAsync(IWorkflowDataContext context)
    {
        // Guards against enabling before setup or after teardown, reporting false rather than
        // throwing.
        if (_scheduler == null || _scheduler.IsShutdown)
        {
            Logger.LogWarning("Cannot enable trigger - scheduler is null or shutdown");
            return false;
        }

        try
        {
            // CronSchedule parses the expression here, so a malformed expression throws before
            // anything is scheduled and ends in the general catch below.
            var cronScheduleBuilder = CronScheduleBuilder.CronSchedule(CronExpression);

            // Job and trigger keys come only from Identifier, so scheduling again on the same
            // scheduler collides with the existing job key and Quartz throws.
            var job = JobBuilder.Create<CronTriggerJob>()
                                .WithIdentity($"Job-{Identifier}")
                                .Build();

            var quartzTrigger = TriggerBuilder.Create()
                                              .WithIdentity($"Trigger-{Identifier}")
                                              .StartNow()
                                              .WithSchedule(cronScheduleBuilder)
                                              .Build();

            // The context is stored before ScheduleJob so no firing can run before it is present;
            // a null argument falls back to GetContext().
            _scheduler.Context.Put("workflowcontext", context ?? GetContext());
            await _scheduler.ScheduleJob(job,
                quartzTrigger).ConfigureAwait(false);
            
            Logger.LogInformation("Cron trigger enabled with expression: {CronExpression}", CronExpression);
            return true;
        }
        catch (OperationCanceledException)
        {
            Logger.LogWarning("Execution of trigger '{Trigger}' has been cancelled.",this);
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to enable cron trigger: {ErrorMessage}", ex.Message);
            throw;
        }
    }

    public override void Trigger(bool avoidResetStates = false, IWorkflowDataContext data = null)
    {
        data = data ?? GetContext();
        // The timestamp is written into the context before base.Trigger receives it, and
        // avoidResetStates is passed on as false whatever the caller gave.
        SetOutput(data,DateTimeOffset.Now, true);

        base.Trigger(false, data);
    }

    public string GetDescription()
    {
        // Quartz's own parser validates the expression before the descriptor library formats it,
        // and any exception becomes a message string, so ToString never fails on a bad expression.
        try
        {
            // Validate cron expression first
            CronScheduleBuilder.CronSchedule(CronExpression).Build();
            
            // Generate human-readable description
            return ExpressionDescriptor.GetDescription(CronExpression);
        }
        catch (Exception ex)
        {
            return $"Invalid cron expression: {ex.Message}";
        }
    }


    public override string ToString()
    {
        // The log templates pass this object as {Trigger}, so that text comes from here.
        return Name + " - " + GetDescription();
    }
}

internal sealed class CronTriggerJob : IJob
{
    /// <summary>
    /// Runs on a Quartz worker thread for each firing; if "task" is missing or not a CronTrigger
    /// nothing happens, and without a stored context Trigger falls back to GetContext().
    /// </summary>
    public Task Execute(IJobExecutionContext context)
    {
        if (context?.Scheduler?.Context?.Get("task") is CronTrigger cronTrigger)
        {
            if (context.Scheduler.Context.Get("workflowcontext") is IWorkflowDataContext ctx)
                cronTrigger.Trigger(false, ctx);
            else
                cronTrigger.Trigger(false);
        }

        // An exception thrown above reaches Quartz, which logs the failed firing and leaves the
        // schedule running.
        return Task.CompletedTask;
    }
}
