/*
 * Scheduler roles. An unassigned role reads as Default, 0.
 */
namespace Jalvivex.Workflows.Hosting.Contracts.Enums;

public enum SchedulerRole
{
    Default = 0,
    Master = 1,
    Backup = 2
}
