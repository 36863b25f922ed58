/*
 * Writes AppContext.BaseDirectory into the workflow context as this task's string output; it reads
 * no input, and setup and teardown do nothing.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions", "Environment & Operating System")]
    [WorkflowTaskOutputDefinition(typeof(string), Description = "The applications base path", IsDefault = true)]
    [Description("Gets the application directory")]
    public sealed class GetApplicationDirectoryTask : WorkflowTaskBase
    {
        public GetApplicationDirectoryTask()
        {
            Name = "Get Application Directory Task";
        }

        /// <inheritdoc />
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // BaseDirectory is the folder the runtime probes for the app's assemblies, and it does
            // not change during the process, so every run emits the same value.
            SetOutput(context, AppContext.BaseDirectory);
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
}
