/*
 * Extension helpers that wrap a data context in a ScopedDataAccessor and test the "__ERROROCCURED"
 * flag.
 */
using Jalvivex.Workflows.Contracts;

namespace Jalvivex.Workflows
{
    public static class WorkflowDataContextExtensions
    {
        public static ScopedDataAccessor For(this IWorkflowDataContext context, IVariableScopeSettings scope)
        {
            return new ScopedDataAccessor(context, scope);
        }
        
        public static bool IsErrorFlagged(this IWorkflowDataContext context)
        {
            // Only a stored boolean true counts. A null context, a missing key or a non-bool value
            // gives false.
            return context?.TryGet("__ERROROCCURED") is bool b && b;
        }
    }
}
