/*
 * Reserved key names in the workflow data context. Double-underscore names mark entries such as
 * the last output, the error flag and the workflow and session ids.
 */
namespace Jalvivex.Workflows.Contracts.Constants
{
    /// <summary>
    /// Represents well known keys used to access data stored in the WorkflowDataContext.
    /// </summary>
    public static class WorkflowDataContextKeys
    {
        /// <summary>
        /// The special key name __LASTOUTPUT.
        /// </summary>
        public const string LastOutput = "__LASTOUTPUT";
        public const string ErrorOccured = "__ERROROCCURED";
        public const string Workflow = "__WORKFLOW";

        public const string WorkflowId = "__wid";

        public const string SessionId = "__sid";

        /// <summary>
        /// Single-underscore names refer to the global and parent variable scopes.
        /// </summary>
        public const string GlobalVariable = "_global";

        public const string ParentScopeVariable = "_parent";
    }
}
