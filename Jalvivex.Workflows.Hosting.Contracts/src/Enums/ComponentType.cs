/*
 * Kinds of host component. Default, 0, is what an unassigned field holds.
 */
namespace Jalvivex.Workflows.Hosting.Contracts.Enums;

public enum ComponentType
{
    Default = 0,
    Executor = 1,
    Orchestrator = 2,
    Scheduler = 3
}
