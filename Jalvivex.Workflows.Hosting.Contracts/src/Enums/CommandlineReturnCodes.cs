/*
 * Process exit codes. Default and Ok both equal 0, and UnKnown is -1.
 */
namespace Jalvivex.Workflows.Hosting.Contracts.Enums;

public enum CommandlineReturnCodes
{
    UnKnown = -1,
    Default = 0,
    Ok = 0,
    Error = 1,
    AlreadyRunning = 2,
    UnhandledException = 3,
    WorkflowNotFound = 4,
    DatabaseUnavailable = 5,
    ParentProcessExited = 6
}
