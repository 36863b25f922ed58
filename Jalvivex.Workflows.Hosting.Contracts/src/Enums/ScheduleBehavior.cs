/*
 * Scheduling modes. Default aliases Single, while an unassigned value means Multiple.
 */
namespace Jalvivex.Workflows.Hosting.Contracts.Enums;

public enum ScheduleBehavior
{
    Multiple = 0,
    Default = ScheduleBehavior.Single,
    Single = 1,
    Cron = 2,
    Repeating = 3
}
