/*
 * Pairs one running task with a copy of its variable data inside a workflow snapshot.
 */
using System.Collections.Concurrent;
using Jalvivex.Workflows.Contracts.Tasks;

namespace Jalvivex.Workflows
{
    public class WorkflowTaskPersistenceContainer
    {
        public IWorkflowTaskBase Task { get; set; }
        public ConcurrentDictionary<string, object> VariableSpace { get; set; } = new ConcurrentDictionary<string, object>();
    }
}
