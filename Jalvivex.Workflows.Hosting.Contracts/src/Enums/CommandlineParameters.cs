/*
 * String constants holding the names of three command-line parameters.
 */
namespace Jalvivex.Workflows.Hosting.Contracts.Enums;

public static class CommandlineParameters
{
    public const string ExecuteWorkflowParameter = "executeWorkflow";
    public const string NoComponentsParameter = "nocomponents";
    public const string ParentProcessIdParameter = "parentProcessId";
}
