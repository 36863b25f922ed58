/*
 * Component record whose constructor presets ComponentType to Executor, value 1.
 */
using Jalvivex.Workflows.Hosting.Contracts.Enums;

namespace Jalvivex.Workflows.Hosting.Contracts.Data;

public class ExecutorComponentEntity : ComponentBaseEntity
{
    public ExecutorComponentEntity() => ComponentType = ComponentType.Executor;
}
