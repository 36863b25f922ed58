/*
 * Scheduler-typed component record that also carries a SchedulerRole, which starts at Default.
 */
using Jalvivex.Workflows.Hosting.Contracts.Enums;

namespace Jalvivex.Workflows.Hosting.Contracts.Data;

public class SchedulerComponentEntity : ComponentBaseEntity
{
    public SchedulerComponentEntity() => ComponentType = ComponentType.Scheduler;
    public SchedulerRole SchedulerRole { get; set; }
}
