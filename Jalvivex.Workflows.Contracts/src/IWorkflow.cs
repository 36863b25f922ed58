/*
 * Contract for a runnable workflow: one root task, separately managed triggers, tags and lifecycle
 * control. A caller supplies a logger factory, then starts the workflow with an optional data
 * context and receives the resulting context; StartAsync is documented to throw
 * InvalidOperationException when the workflow has already started. PauseAsync returns a string
 * state that ResumeAsync accepts back as JSON, and Save serializes the workflow, optionally as a
 * snapshot. Adding or removing a task or trigger returns the object involved. Implementations also
 * raise PropertyChanged and must be disposed.
 */
using Jalvivex.Workflows.Contracts.Enums;
using Jalvivex.Workflows.Contracts.Tasks;
using Jalvivex.Workflows.Contracts.Triggers;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Contracts
{
    /// <summary>
    /// Represents the interface for a workflow and provides a strongly typed abstraction that contains common properties and methods for workflows.
    /// </summary>
    public interface IWorkflow : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the ID of a workflow work.
        /// </summary>
        Guid Id { get; set; }

        /// <summary>
        /// Gets Id of the workflow instance.
        /// </summary>
        Guid InstanceId { get; }

        /// <summary>
        /// Gets or sets the name of a workflow.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets the version of a workflow.
        /// </summary>
        int Version { get; }

        /// <summary>
        /// Gets whether workflow has been started.
        /// </summary>
        bool HasStarted { get; }
        /// <summary>
        /// Returns true if the workflow instance is running, otherwise false
        /// </summary>
        bool IsRunning { get; }
        /// <summary>
        /// Gets or sets a list of tags.
        /// </summary>
        IList<string> Tags { get; set; }

        /// <summary>
        /// Gets the single root task instance.
        /// </summary>
        IWorkflowTaskBase Task { get; set; }

        /// <summary>
            /// Sets the logger factory for the workflow instance.
            /// </summary>
            void UseLoggerFactory(ILoggerFactory loggerFactory);

        /// <summary>
        /// Executes the workflow asynchronous.
        /// </summary>
        /// <returns></returns>
        Task ExecuteAsync();

        /// <summary>
        /// Starts the workflow instance asynchronous.
        /// </summary>
        /// <returns>The result of the execution as <see cref="IWorkflowDataContext"/></returns>
        /// <exception cref="InvalidOperationException">Workflow allready started.</exception>
        Task<IWorkflowDataContext> StartAsync(IWorkflowDataContext context = null, bool overrideDefaultGlobalVariableSpace = false);

        /// <summary>
        ///  Stops the workflow instance
        /// </summary>
        /// <returns></returns>
        Task StopAsync();

        /// <summary>
        /// Pause the workflow instance
        /// </summary>
        /// <returns>The state of workflow instance as string</returns>
        Task<string> PauseAsync();
        /// <summary>
        /// Resumes the given workflow instance with the given data.
        /// </summary>
        /// <param name="json">The serialized state of workflow as JSON string</param>
        Task ResumeAsync(string json);

        /// <summary>
        /// Saves the workflow instance as XmlString
        /// </summary>
        /// <returns>The workflow as XmlString</returns>
        string Save(bool isSnapShot = false);

        /// <summary>
        /// Adds a task to this workflow instance.
        /// </summary>
        /// <param name="task">The task to add.</param>
        /// <returns>The task object that was passed in as an argument.</returns>
        Task<IWorkflowTaskBase> AddTaskAsync(IWorkflowTaskBase task);

        /// <summary>
        /// Removes a specific task from the workflow.
        /// </summary>
        /// <param name="task">The concrete task to remove</param>
        /// <returns>True if the specific task was successfully removed otherwise false</returns>
        Task<IWorkflowTaskBase> RemoveTaskAsync(IWorkflowTaskBase task);

        /// <summary>
        ///  Adds a trigger to this workflow instance.
        /// </summary>
        /// <param name="task"></param>
        /// <returns>The trigger object that was passed in as an argument.</returns>
        Task<IWorkflowTaskTriggerBase> AddTriggerAsync(IWorkflowTaskTriggerBase task);

        /// <summary>
        /// Removes a specific trigger from the workflow.
        /// </summary>
        /// <param name="task">The concrete task to remove</param>
        /// <returns>True if the specific task was successfully removed otherwise false</returns>
        Task<IWorkflowTaskTriggerBase> RemoveTriggerAsync(IWorkflowTaskTriggerBase task);

        /// <summary>
        /// Checks workflow has been completed and whether it contains execution errors
        /// </summary>
        /// <returns></returns>
        bool CheckHasCompleted();

        /// <summary>
        /// Chooses how a trigger firing is handled while an execution may still be running; the
        /// options and their display texts are in WorkflowTriggerStrategy.
        /// </summary>
        void SetTriggerStrategy(WorkflowTriggerStrategy workflowTriggerStrategy);

        /// <summary>
        /// Reads back the strategy that SetTriggerStrategy sets.
        /// </summary>
        WorkflowTriggerStrategy GetTriggerStrategy();
    }
}
