/*
 * Lets its children run on the first execution of the task and blocks them on later executions
 * until the task is set up or torn down again. A single flag tracks whether DoAsync has already
 * run; setup and tear down both reset it. The boolean DoAsync returns decides whether the engine
 * goes on to the children.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Constants;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that executes its scope-tasks only once
    /// </summary>
    [WorkflowTaskOutputDefinition(typeof(object), Description = "Provides the result of the single execution.", IsDefault = true)]
    [WorkflowTaskCategory("Core", "Basic")]
    [Description("A task that executes its scope-tasks only once")]
    public sealed class SingletonTask : WorkflowTaskBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SingletonTask" /> class.
        /// </summary>
        public SingletonTask()
        {
            // Set some default properties
            Name = "OneTime Execution Task";
        }

        /// <summary>
        /// Does the setup work.
        /// </summary>
        /// <returns></returns>
        protected override Task<bool> DoSetupAsync()
        {
            _hasStarted = false;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Does the actual work.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // A repeat call returns false, so the engine skips the children this time.
            if (_hasStarted) return Task.FromResult(false);

            _hasStarted = true;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Does the tear down work.
        /// </summary>
        /// <returns></returns>
        protected override Task<bool> DoTearDownAsync()
        {
            _hasStarted = false;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Set by the first DoAsync call and cleared by setup and by tear down.
        /// </summary>
        private bool _hasStarted;
    }
}
