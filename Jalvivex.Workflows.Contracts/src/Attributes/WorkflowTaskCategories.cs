namespace Jalvivex.Workflows.Contracts.Attributes
{
    /// <summary>
    /// Represents the built-in workflow task categories.
    /// </summary>
    public static class WorkflowTaskCategories
    {
        /// <summary>
        /// The "Core" category.
        /// </summary>
        public const string Core = "Core";       

        /// <summary>
        /// The "Core Triggers" category.
        /// </summary>
        public const string CoreTrigger = "Core Triggers";

        /// <summary>
        /// The "Triggers" category.
        /// </summary>
        public const string Trigger = "Triggers";
        
        /// <summary>
        /// The "Task" category.
        /// </summary>
        public const string Task = "Task";

        /// <summary>
        /// The "Core Extensions" category.
        /// </summary>
        public const string CoreExtension = "Core Extensions";

        /// <summary>
        /// The "Core Extension Triggers" category.
        /// </summary>
        public const string CoreExtensionTriggers = "Core Extension Triggers";
    }
}
