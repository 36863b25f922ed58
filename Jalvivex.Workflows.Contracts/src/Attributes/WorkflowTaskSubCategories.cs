/*
 * Display strings for the subCategory argument of WorkflowTaskCategoryAttribute. The values
 * contain spaces and "&", so they are labels rather than identifiers. A task stores the string
 * itself, so changing a value changes what every task using it reports.
 */
namespace Jalvivex.Workflows.Contracts.Attributes
{
    public static class WorkflowTaskSubCategories
    {
        public const string Threading = "Threading";
        public const string Io = "FileSystem I/O";
        public const string Runtime = "Runtime";
        public const string Logical = "Logical";
        public const string Basic = "Basic";
        public const string Environment = "Environment & Operating System";
        public const string Infrastructure = "Infrastructure";
        public const string Data = "Data";
        public const string Serialization = "Serialization";
        public const string Transformation = "Transformation & Manipulation";
        public const string Messaging = "Queue & Messaging";
        public const string Automation = "Automation";
        public const string Media = "Media";
    }
}
