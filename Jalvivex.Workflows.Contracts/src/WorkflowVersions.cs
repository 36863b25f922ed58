/*
 * Container schema versions; from version 2 the "=" marker forms apply, and Current equals that
 * version.
 */
namespace Jalvivex.Workflows.Contracts
{
    /// <summary>
    /// Known workflow container schema versions.
    /// </summary>
    public static class WorkflowVersions
    {
        public const int Legacy = 1;
        public const int ExpressionMarker = 2;
        public const int Current = 2;
    }
}
