/*
 * Top-level JSON shape for a saved workflow: the workflow itself plus, for snapshots, copied
 * global variables and each running task's state.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Jalvivex.Workflows
{
    public class WorkflowPersistenceContainer
    {
        public Workflow Workflow { get; set; }
        public List<WorkflowTaskPersistenceContainer> RunningTasks { get; set; } = new List<WorkflowTaskPersistenceContainer>();
        public bool IsSnapshot { get; set; }
        public ConcurrentDictionary<string, object> VariableSpace {get;set;} = 
            new ConcurrentDictionary<string, object>();
    }
}
