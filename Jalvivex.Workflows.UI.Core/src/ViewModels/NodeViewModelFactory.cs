using Jalvivex.Workflows.Contracts.Tasks;
using Jalvivex.Workflows.Contracts.Triggers;
using Jalvivex.Workflows.Tasks;
using Jalvivex.Workflows.Triggers;
using Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels;
using Jalvivex.Workflows.UI.Core.ViewModels.TriggerViewModel;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

/// <summary>
/// Maps a workflow task or trigger type to the node view model that draws it; unknown types fall
/// back to the plain base node.
/// </summary>
public static class NodeViewModelFactory
{
    /// <summary>
    /// Creates a task node view model for the provided task type
    /// </summary>
    /// <param name="taskType"></param>
    /// <returns></returns>
    public static TaskNodeViewModel CreateTaskNodeViewModel(Type taskType)
    {
        // Exact type checks, so subclasses of these task types get the generic node rather than
        // the specialised one.
        if (taskType == typeof(ConditionQueryTask))
            return new DecisionTaskNodeViewModel();

        // Scope checks must come before the exact-type checks below; any scope subclass not listed
        // becomes a generic transaction scope node.
        if (taskType.IsSubclassOf(typeof(TransactionScopeTaskBase)))
        {
            if (taskType == typeof(ForEachTask))
                return new ForEachTaskNodeViewModel();

            if (taskType == typeof(LoopTask))
                return new LoopTaskNodeViewModel();

            if (taskType == typeof(TryCatchScopeTask))
                return new TryCatchTaskNodeViewModel();

            return new TransactionScopeNodeViewModel();
        }

        if (taskType == typeof(MergeTask))
            return new MergeTaskNodeViewModel();

        if (taskType == typeof(SplitTask))
            return new SplitTaskNodeViewModel();

        if (taskType == typeof(AsyncTask)
            || taskType == typeof(DebugOutputTask)
            || taskType == typeof(WaitTask)
            || taskType == typeof(SetVariableTask)
            || taskType == typeof(ExecuteWorkflowTask))
        {
            return new CoreTaskNodeViewModel();
        }

        // Task nodes returned here are not initialised; callers must run InitializeConnections and
        // SetTaskType themselves, as CreateForInstance does.
        return new TaskNodeViewModel(); // defaults to <see cref="TaskNodeViewModel"/>
    }

    /// <summary>
    /// Creates a trigger node view model for the provided task type
    /// </summary>
    /// <param name="taskType"></param>
    /// <param name="instance">An existing instance to set to the new trigger node view model</param>
    /// <returns></returns>
    public static TriggerNodeViewModel CreateTriggerNodeViewModel(Type taskType, IWorkflowTaskBase? instance = null)
    {
        TriggerNodeViewModel node;
        if (taskType == typeof(OneTimeTrigger) 
            || taskType == typeof(TimedTrigger) 
            || taskType == typeof(FileTrigger))
            node = new CoreTriggerNodeViewModel();
        else
            node = new TriggerNodeViewModel();
        
        // Connections are set up before the task type is applied, and the same order is used for
        // start and task nodes below.
        node.InitializeConnections();
        node.SetTaskType(taskType, instance);
        return node;
    }

    /// <summary>
    /// Creates a new node view model for an instance
    /// </summary>
    /// <param name="instance"></param>
    /// <returns></returns>
    public static NodeViewModelBase CreateForInstance(IWorkflowTaskBase instance)
    {
        var type = instance.GetType();
        // StartTask is matched exactly and checked before triggers, so it always gets the start
        // node.
        if (type == typeof(StartTask))
        {
            var node = new StartNodeViewModel();
            node.InitializeConnections();
            node.SetTaskType(type, instance);
            return node;
        }
        else if (type.IsSubclassOf(typeof(WorkflowTaskTriggerBase)))
        {
            return CreateTriggerNodeViewModel(type, instance);
        }
        else
        {
            var node = CreateTaskNodeViewModel(type);
            node.InitializeConnections();
            node.SetTaskType(type, instance);
            return node;
        }
    }
}
