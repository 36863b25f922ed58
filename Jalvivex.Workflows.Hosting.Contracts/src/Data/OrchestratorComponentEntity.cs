/*
 * Component record whose constructor presets ComponentType to Orchestrator, value 2.
 */
using Jalvivex.Workflows.Hosting.Contracts.Enums;

namespace Jalvivex.Workflows.Hosting.Contracts.Data;

public class OrchestratorComponentEntity : ComponentBaseEntity
{
    public OrchestratorComponentEntity() => ComponentType = ComponentType.Orchestrator;
}
