/*
 * Exception that carries the workflow and task it concerns; both are set after construction and
 * remain null if the thrower leaves them unset.
 */
using Jalvivex.Workflows.Contracts.Tasks;
using System;

namespace Jalvivex.Workflows.Contracts.Exceptions
{
    public class UserTaskException : Exception
    {
        public UserTaskException()
        {
        }

        public UserTaskException(string message)
            : base(message)
        {
        }

        public UserTaskException(string message, Exception inner)
            : base(message, inner)
        {
        }
        public IWorkflow Workflow { get; set; }
        public IWorkflowTaskBase Task { get; set; }
    }
}
