/*
 * Payload for one task event. EventId can be matched against the WorkflowTaskEventIds constants,
 * while Task, Exception and Tag carry optional context.
 */
using System;
using Jalvivex.Workflows.Contracts.Tasks;

namespace Jalvivex.Workflows.Contracts.Events
{
    public sealed class WorkflowTaskEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkflowTaskEventArgs"/> class
        /// </summary>
        public WorkflowTaskEventArgs()
        {
            // Stamped with local time when the args object is created, not when the event is
            // raised; callers may overwrite it.
            TimeStamp = DateTimeOffset.Now;
        }

        /// <summary>
        /// Gets or sets the event identifier.
        /// </summary>
        public Guid EventId { get; set; }
        /// <summary>
        /// Gets or Sets the Task.
        /// </summary>
        public IWorkflowTaskBase Task { get; set; }
        /// <summary>
        /// The event description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets the exception
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// The data-container
        /// </summary>
        public object Tag { get; set; }
        /// <summary>
        /// Gets or Sets the time stamp when the log was written
        /// </summary>
        public DateTimeOffset TimeStamp { get; set; }

        public override string ToString()
        {
            // Gives "[timestamp] eventId description"; Task, Exception and Tag are left out.
            return $"[{TimeStamp}] {EventId} {Description}";
        }
    }
}
