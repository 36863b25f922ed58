/*
 * Embedded resource names for task icons; Default and Task name the same image.
 */
namespace Jalvivex.Workflows.Contracts.Attributes
{
    public static class WorkflowTaskIcons
    {
        public const string Default = "Jalvivex.Workflows.Contracts.Assets.Task2.png";
        public const string Task = "Jalvivex.Workflows.Contracts.Assets.Task2.png";
        public const string Trigger = "Jalvivex.Workflows.Contracts.Assets.Trigger.png";
    }
}
