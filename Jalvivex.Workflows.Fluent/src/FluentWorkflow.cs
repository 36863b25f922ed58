/*
 * Gives two ways to get a FluentWorkflowBuilder. Create builds a new workflow whose root task is a
 * StartTask with the same name, and Load parses a workflow from JSON. Both hand the workflow and
 * its name to the builder through FluentWorkflowSettings.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jalvivex.Workflows.Fluent
{
    public static class FluentWorkflow
    {
        public static FluentWorkflowBuilder Create(string workflowName, ILoggerFactory loggerFactory = null)
        {
            // Null, empty and whitespace-only names are all rejected.
            if (string.IsNullOrWhiteSpace(workflowName))
                throw new ArgumentException("Workflow name must not be empty.", nameof(workflowName));

            var task = new global::Jalvivex.Workflows.Tasks.StartTask { Name = workflowName };
            // A missing logger factory falls back to NullLoggerFactory, so the workflow still gets
            // a non-null factory.
            var workflow = new global::Jalvivex.Workflows.Workflow(loggerFactory ?? NullLoggerFactory.Instance)
            {
                Name = workflowName,
                Task = task
            };

            return new FluentWorkflowBuilder(new FluentWorkflowSettings
            {
                WorkflowName = workflowName,
                Workflow = workflow
            });
        }

        public static FluentWorkflowBuilder Load(string json, ILoggerFactory loggerFactory = null)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new ArgumentException("JSON must not be empty.", nameof(json));

            var workflow = global::Jalvivex.Workflows.Workflow.Load(json, null);
            // The factory is attached only when one is given.
            if (loggerFactory != null)
                workflow.UseLoggerFactory(loggerFactory);

            // The name comes from the loaded workflow, not from an argument.
            return new FluentWorkflowBuilder(new FluentWorkflowSettings
            {
                WorkflowName = workflow.Name,
                Workflow = workflow
            });
        }
    }
}
