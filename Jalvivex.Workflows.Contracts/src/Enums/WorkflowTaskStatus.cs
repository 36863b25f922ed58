namespace Jalvivex.Workflows.Contracts.Enums
{
    /// <summary>
    /// Represents the current status of a workflow task.
    /// </summary>
    public enum WorkflowTaskStatus
    {
        /// <summary>
        ///  The workflow task is idle (the object has been constructed and assigned to a Workflow but is not yet scheduled to run).
        /// </summary>
        Idle = 0,

        /// <summary>
        /// The workflow task is running.
        /// </summary>
        Running = 1,

        /// <summary>
        /// The workflow task has completed execution successfully.
        /// </summary>
        Completed = 2,

        /// <summary>
        /// The Task completed execution because it acknowledged cancellation. 
        /// </summary>
        Cancelled = 3,

        /// <summary>
        /// The Task completed execution because of an unhandled exception
        /// </summary>
        Error = 4,

        /// <summary>
        /// The Task has completed execution with an error.
        /// </summary>
        CompletedWithError = 5,

        /// <summary>
        /// The task waits for its turn.
        /// </summary>
        Waiting = 6,

        /// <summary>
        /// The task was passed over and not run.
        /// </summary>
        Skipped = 7
    }

}
