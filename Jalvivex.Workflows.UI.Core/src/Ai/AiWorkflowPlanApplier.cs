/*
 * Applies a plan of workflow edits to a node editor in a fixed order: rename the workflow, update
 * existing tasks, remove connections, remove tasks, then build new tasks, resolve and check their
 * connections, lay them out, add them and wire them up. Task references resolve through new plan
 * ids, the word "start", a Guid identifier or a unique task name, and task types resolve against
 * the editor's available prototypes. JSON property values are converted by reflection to each
 * property's type. Bad plan entries become warnings in the returned result instead of exceptions.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Tasks;
using Jalvivex.Workflows.UI.Core.ViewModels;
using Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels;
using Jalvivex.Workflows.UI.Core.ViewModels.TriggerViewModel;
using Newtonsoft.Json.Linq;

namespace Jalvivex.Workflows.UI.Core.Ai;

/// <summary>
/// Applies an <see cref="AiWorkflowPlan"/> to the <see cref="EditorViewModel"/>.
/// It only uses the editor's public API (nodes, connectors, connections) and the
/// reflection-based task instantiation the editor itself uses – it never changes the editor product code.
/// </summary>
public sealed class AiWorkflowPlanApplier
{
    /// <summary>
    /// Horizontal step between depth columns when new nodes are laid out.
    /// </summary>
    private const double ColumnSpacing = 300d;
    /// <summary>
    /// Vertical step between rows in one column, and between stacked triggers.
    /// </summary>
    private const double RowSpacing = 170d;
    /// <summary>
    /// Gap left between existing content and newly placed nodes; also the fixed canvas margin when
    /// there is nothing to align to.
    /// </summary>
    private const double InsertGap = 120d;

    /// <summary>
    /// Returns counts and warnings for the whole run. groupName is used only when groupTasks is set
    /// and more than one non-trigger task was created.
    /// </summary>
    public AiWorkflowPlanResult Apply(EditorViewModel editor, AiWorkflowPlan plan, bool groupTasks, string? groupName)
    {
        var result = new AiWorkflowPlanResult();

        // A null editor or plan, or a plan that reports no changes, returns at once with one
        // warning and touches nothing.
        if (editor == null || plan == null || !plan.HasChanges)
        {
            result.Warnings.Add("The plan does not contain any changes.");
            return result;
        }

        // Prototypes keyed by string; ResolveTaskType matches plan type names against these keys
        // and against their task types.
        var taskPrototypes = AiWorkflowCatalogBuilder.GetAvailableTaskPrototypes(editor);

        // The selected node might have been removed within this round – then we simply append at the end.
        var initialSelectedNode = editor.SelectedNode;

        // Edits to existing content run before new tasks are built, so nodes deleted here are
        // missing from the snapshot taken below and cannot be the target of new connections.
        RenameWorkflow(editor, plan, result);
        ApplyUpdates(editor, plan, result);
        RemoveConnections(editor, plan, result);
        RemoveTasks(editor, plan, result);

        // Snapshot taken after removals; new connections, the layout origin and the Start node
        // lookup all use this array.
        var existingNodes = editor.Nodes.ToArray();
        // If the selected node was deleted above, anchoring and layout fall back to the Start node
        // and to the canvas extents.
        if (initialSelectedNode != null && !existingNodes.Contains(initialSelectedNode))
        {
            initialSelectedNode = null;
        }

        // Instantiate the new tasks.
        var created = new Dictionary<string, NodeViewModelBase>(StringComparer.OrdinalIgnoreCase);
        // Holds the created nodes in plan order; the created map above gives case-insensitive
        // access to the same nodes by plan id.
        var ordered = new List<NodeViewModelBase>();
        for (var index = 0; index < plan.Tasks.Count; index++)
        {
            AiWorkflowTask planTask = plan.Tasks[index];
            // A task without an id gets a positional one, so the third task becomes "t3" and
            // connections can still point at it.
            string id = string.IsNullOrWhiteSpace(planTask.Id) ? $"t{index + 1}" : planTask.Id.Trim();
            // The first task with a given id wins, including the case where a generated id such as
            // "t2" clashes with an explicit one; later ones are skipped.
            if (created.ContainsKey(id))
            {
                result.Warnings.Add($"Duplicate task id '{id}' – the second occurrence was skipped.");
                continue;
            }

            Type? taskType = ResolveTaskType(planTask.Type, taskPrototypes);
            if (taskType == null)
            {
                result.Warnings.Add($"Task '{id}': unknown task type '{planTask.Type}' – skipped.");
                continue;
            }

            IWorkflowTaskBase instance;
            try
            {
                // Needs a public parameterless constructor; if creation fails, only this task is
                // skipped.
                instance = (IWorkflowTaskBase)Activator.CreateInstance(taskType)!;
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"Task '{id}': {taskType.Name} could not be instantiated ({ex.Message}).");
                continue;
            }

            if (!string.IsNullOrWhiteSpace(planTask.Name))
            {
                instance.Name = planTask.Name.Trim();
            }

            // Variable names are set before the property map, so a property entry for the same
            // variable property overrides them.
            ApplyVariables(instance, planTask, result, id);
            ApplyProperties(instance, planTask, result, id);

            // Nodes are only created here; they reach the editor after layout, further down.
            var node = NodeViewModelFactory.CreateForInstance(instance);
            created[id] = node;
            ordered.Add(node);
        }

        // With no new tasks and no connections, only the earlier edits can have changed anything.
        if (ordered.Count == 0 && plan.Connections.Count == 0)
        {
            FinishWithoutInsert(editor, result);
            return result;
        }

        // Resolution of the connections.
        var resolved = new List<(NodeViewModelBase Source, string? Connector, NodeViewModelBase Target)>();
        foreach (AiWorkflowConnection connection in plan.Connections)
        {
            // Each end resolves against new plan ids first, then against existing nodes.
            NodeViewModelBase? source = ResolveReference(connection.From, created, existingNodes, out string? sourceError);
            NodeViewModelBase? target = ResolveReference(connection.To, created, existingNodes, out string? targetError);
            if (source is null || target is null)
            {
                // Only one reason is reported: the source's error if the source failed, otherwise
                // the target's.
                result.Warnings.Add($"Connection '{connection.From}' -> '{connection.To}' skipped: {sourceError ?? targetError}");
                continue;
            }

            if (ReferenceEquals(source, target))
            {
                result.Warnings.Add($"Connection '{connection.From}' -> '{connection.To}' skipped: a task cannot connect to itself.");
                continue;
            }

            // Port rules follow: a trigger has no input, a trigger may feed only the Start node,
            // and the Start node's input accepts only triggers.
            if (target is TriggerNodeViewModel)
            {
                result.Warnings.Add($"Connection '{connection.From}' -> '{connection.To}' skipped: triggers have no input.");
                continue;
            }

            if (source is TriggerNodeViewModel && target is not StartNodeViewModel)
            {
                result.Warnings.Add($"Connection '{connection.From}' -> '{connection.To}' skipped: triggers can only be connected to the Start node.");
                continue;
            }

            if (source is not TriggerNodeViewModel && target is StartNodeViewModel)
            {
                result.Warnings.Add($"Connection '{connection.From}' -> '{connection.To}' skipped: only triggers can be connected to the Start node input.");
                continue;
            }

            // The plan's output name is carried along as the wanted source connector title.
            resolved.Add((source, connection.Output, target));
        }

        // Triggers (also the auto-inserted ones) virtually have a targetless connection ("return true") into the Start node.
        var startNode = existingNodes.OfType<StartNodeViewModel>().FirstOrDefault();
        // Each new trigger without its own outgoing connection is wired to the Start node; without
        // a Start node it only produces a warning.
        foreach (var trigger in ordered.OfType<TriggerNodeViewModel>())
        {
            if (resolved.Any(c => ReferenceEquals(c.Source, trigger)))
            {
                continue;
            }

            if (startNode != null)
            {
                resolved.Add((trigger, null, startNode));
            }
            else
            {
                result.Warnings.Add($"Trigger '{trigger.TaskInstance?.Name}' could not be connected: the workflow has no Start node.");
            }
        }

        // Where the queue is spliced into a free output port ("below" mode), the first added task is grafted
        // directly behind that port – so "select a task, then ask for a task underneath it" really means under it.
        NodeViewModelBase? entryNode = ordered.Count > 0 ? ResolveEntry(plan, created, ordered, resolved) : null;
        // Anchoring applies only when no resolved connection already enters the entry node. The
        // anchor is the selected node if it is not a group and still has a free output, otherwise
        // the Start node.
        if (entryNode != null && resolved.All(c => c.Target != entryNode))
        {
            NodeViewModelBase? anchor = initialSelectedNode is { } selected
                                        && selected is not NodeGroupViewModel
                                        && selected.Output.Any(o => !o.IsConnected)
                ? selected
                : existingNodes.OfType<StartNodeViewModel>().FirstOrDefault();
            if (anchor != null)
            {
                // Inserted at the front so this connection takes a free output of the anchor
                // before the plan's own connections are wired.
                resolved.Insert(0, (anchor, null, entryNode));
            }
        }

        // Layout.
        var layoutable = ordered.Where(n => n is not TriggerNodeViewModel).ToList();
        // Triggers are excluded here because they get their own column beside the Start node.
        if (layoutable.Count > 0)
        {
            LayoutNodes(layoutable, resolved, existingNodes, initialSelectedNode);
        }

        LayoutTriggers(ordered.OfType<TriggerNodeViewModel>().ToList(), existingNodes);

        // Insert.
        foreach (NodeViewModelBase node in ordered)
        {
            // Nodes must be in the editor before connecting, since the connectors used below
            // belong to them.
            editor.AddTask(node);
            result.InsertedTasks++;
        }

        // Wiring follows the order of the resolved list, so earlier entries claim free ports first
        // and later ones may find none.
        foreach ((NodeViewModelBase source, string? connector, NodeViewModelBase target) in resolved)
        {
            ConnectorViewModel? output = FindOutputConnector(source, connector);
            // Takes the target's first free input; a node whose inputs are all taken cannot
            // receive a second flow.
            ConnectorViewModel? input = target.Input.FirstOrDefault(i => !i.IsConnected);
            if (output is null)
            {
                result.Warnings.Add($"No free output '{connector ?? "Out"}' on '{source.TaskInstance?.Name}' – connection skipped.");
                continue;
            }

            if (input is null)
            {
                result.Warnings.Add($"No free input on '{target.TaskInstance?.Name}' – connection skipped (use a Merge task to join flows).");
                continue;
            }

            // Connect can decline without an error, so a connection counts only if the editor's
            // connection count grew.
            int before = editor.Connections.Count;
            editor.Connect(output, input);
            if (editor.Connections.Count > before)
            {
                result.CreatedConnections++;
            }
        }

        // Optional compound.
        if (groupTasks && layoutable.Count > 1)
        {
            // Bounds around the new non-trigger nodes, passed 50 and 15, become the location and
            // size of a group node named groupName or "AI generated".
            Rect bounds = EditorViewModel.GetBoundingBox(layoutable, 50d, 15);
            editor.Nodes.Add(new NodeGroupViewModel
            {
                Location = bounds.Location,
                GroupSize = new Size(bounds.Width, bounds.Height),
                TaskInstance = new NodeGroupTask { Name = string.IsNullOrWhiteSpace(groupName) ? "AI generated" : groupName! },
                TaskType = typeof(NodeGroupTask)
            });
        }

        if (ordered.Count > 0)
        {
            // Selects the first new node in plan order and asks the view to fit.
            editor.SelectedNode = ordered[0];
            editor.RequestFitToView();
        }
        else
        {
            FinishWithoutInsert(editor, result);
        }

        return result;
    }

    /// <summary>
    /// On success only stale connections are cleaned up. Otherwise a generic warning is added if
    /// none exists yet, so an unsuccessful result carries at least one reason.
    /// </summary>
    private static void FinishWithoutInsert(EditorViewModel editor, AiWorkflowPlanResult result)
    {
        if (result.Success)
        {
            editor.CleanupConnections();
        }
        else if (result.Warnings.Count == 0)
        {
            result.Warnings.Add("Nothing was changed.");
        }
    }

    /// <summary>
    /// Sets WorkflowRenamed only on a real change: the trimmed name must differ from the current
    /// one by ordinal comparison.
    /// </summary>
    private static void RenameWorkflow(EditorViewModel editor, AiWorkflowPlan plan, AiWorkflowPlanResult result)
    {
        if (!plan.HasWorkflowRename)
        {
            return;
        }

        IWorkflow? workflow = editor.GetWorkflow();
        if (workflow == null)
        {
            result.Warnings.Add("Renaming the workflow skipped: no workflow is loaded.");
            return;
        }

        // Relies on HasWorkflowRename having established that WorkflowName is not null.
        string newName = plan.WorkflowName!.Trim();
        if (string.Equals(workflow.Name, newName, StringComparison.Ordinal))
        {
            return;
        }

        workflow.Name = newName;
        result.WorkflowRenamed = true;
    }

    /// <summary>
    /// Every update targets an existing node; the empty map means plan ids of tasks created later
    /// in this run cannot be targeted.
    /// </summary>
    private static void ApplyUpdates(EditorViewModel editor, AiWorkflowPlan plan, AiWorkflowPlanResult result)
    {
        if (plan.Updates == null)
        {
            return;
        }

        var nodes = editor.Nodes.ToArray();
        var created = new Dictionary<string, NodeViewModelBase>();
        foreach (AiWorkflowTaskUpdate update in plan.Updates)
        {
            NodeViewModelBase? node = ResolveReference(update.Target, created, nodes, out string? error);
            if (node is null)
            {
                result.Warnings.Add($"Update '{update.Target}' skipped: {error}");
                continue;
            }

            // The Start node and any node without a task instance are both rejected with the same
            // message.
            if (node is StartNodeViewModel || node.TaskInstance == null)
            {
                result.Warnings.Add($"Update '{update.Target}' skipped: the Start node cannot be modified.");
                continue;
            }

            IWorkflowTaskBase instance = node.TaskInstance;
            string id = update.Target;
            if (!string.IsNullOrWhiteSpace(update.Name))
            {
                instance.Name = update.Name.Trim();
            }
            // Blank variable names leave the current names unchanged.
            ApplyVariables(instance, update.OutputVariable, update.InputVariable, result, id);
            ApplyProperties(instance, update.Properties, result, id);

            // The counter reflects what the update asked for, not what was accepted: a property
            // that failed or was ignored still counts and carries its own warning.
            bool changedAnything = !string.IsNullOrWhiteSpace(update.Name)
                                   || !string.IsNullOrWhiteSpace(update.OutputVariable)
                                   || !string.IsNullOrWhiteSpace(update.InputVariable)
                                   || (update.Properties is { Count: > 0 });
            if (changedAnything)
            {
                result.UpdatedTasks++;
            }
            else
            {
                result.Warnings.Add($"Update '{update.Target}': nothing to change.");
            }
        }
    }

    /// <summary>
    /// Removes at most one connection per entry: the first whose source and target nodes match and,
    /// when an output title is given, whose source connector title matches case-insensitively.
    /// </summary>
    private static void RemoveConnections(EditorViewModel editor, AiWorkflowPlan plan, AiWorkflowPlanResult result)
    {
        if (plan.RemoveConnections == null)
        {
            return;
        }

        var nodes = editor.Nodes.ToArray();
        var created = new Dictionary<string, NodeViewModelBase>();
        foreach (AiWorkflowConnection reference in plan.RemoveConnections)
        {
            NodeViewModelBase? source = ResolveReference(reference.From, created, nodes, out string? sourceError);
            NodeViewModelBase? target = ResolveReference(reference.To, created, nodes, out string? targetError);
            if (source is null || target is null)
            {
                result.Warnings.Add($"Removing connection '{reference.From}' -> '{reference.To}' skipped: {sourceError ?? targetError}");
                continue;
            }

            ConnectionViewModel? connection = editor.Connections.FirstOrDefault(c =>
                ReferenceEquals(c.Source?.Node, source) && ReferenceEquals(c.Target?.Node, target)
                && (string.IsNullOrWhiteSpace(reference.Output) || string.Equals(c.Source?.Title, reference.Output, StringComparison.OrdinalIgnoreCase)));
            if (connection == null)
            {
                result.Warnings.Add($"Removing connection '{reference.From}' -> '{reference.To}' skipped: no such connection.");
                continue;
            }

            editor.Disconnect(connection);
            result.RemovedConnections++;
        }
    }

    /// <summary>
    /// Collects distinct nodes first and deletes them in one editor call, so a node named twice is
    /// removed and counted once.
    /// </summary>
    private static void RemoveTasks(EditorViewModel editor, AiWorkflowPlan plan, AiWorkflowPlanResult result)
    {
        if (plan.RemoveTasks is not { Count: > 0 })
        {
            return;
        }

        var nodes = editor.Nodes.ToArray();
        var created = new Dictionary<string, NodeViewModelBase>();
        var removed = new List<NodeViewModelBase>();
        foreach (string reference in plan.RemoveTasks)
        {
            NodeViewModelBase? node = ResolveReference(reference, created, nodes, out string? error);
            if (node is null)
            {
                result.Warnings.Add($"Removing task '{reference}' skipped: {error}");
                continue;
            }

            if (node is StartNodeViewModel)
            {
                result.Warnings.Add($"Removing task '{reference}' skipped: the Start node cannot be removed.");
                continue;
            }

            if (!removed.Contains(node))
            {
                removed.Add(node);
            }
        }

        if (removed.Count > 0)
        {
            editor.DeleteNodes(removed);
            result.RemovedTasks += removed.Count;
        }
    }

    // ---------------------------------------------------------------- Task resolution

    private static Type? ResolveTaskType(string reference, IReadOnlyDictionary<string, NodeViewModelBase> prototypes)
    {
        // A blank type name resolves to no type, and the caller skips the task.
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        reference = reference.Trim();
        // An exact catalog key wins over every fallback below.
        if (prototypes.TryGetValue(reference, out NodeViewModelBase? prototype))
        {
            // The prototype's declared task type is preferred; the runtime type of its instance is
            // used only when none is set.
            return prototype.TaskType ?? prototype.TaskInstance!.GetType();
        }

        // Fallback order, all case-insensitive: full type name, short type name, short name plus
        // "Task", a prototype's display name, then a full name ending in "." plus the reference.
        // For example, "Delay" would match a type named DelayTask at the third step.
        Type[] taskTypes = prototypes.Values.Select(p => p.TaskType ?? p.TaskInstance!.GetType()).ToArray();
        return taskTypes.FirstOrDefault(t => string.Equals(t.FullName, reference, StringComparison.OrdinalIgnoreCase))
            ?? taskTypes.FirstOrDefault(t => string.Equals(t.Name, reference, StringComparison.OrdinalIgnoreCase))
            ?? taskTypes.FirstOrDefault(t => string.Equals(t.Name, reference + "Task", StringComparison.OrdinalIgnoreCase))
            ?? prototypes.Values.FirstOrDefault(p => string.Equals(p.TaskInstance?.Name, reference, StringComparison.OrdinalIgnoreCase))?.TaskInstance!.GetType()
            ?? taskTypes.FirstOrDefault(t => t.FullName != null && t.FullName.EndsWith("." + reference, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lookup order: plan ids of new tasks, the word "start", then an optional "existing:" prefix
    /// is stripped, then a Guid matched against task identifiers, then a unique case-insensitive
    /// task name with groups excluded. error is set whenever null is returned.
    /// </summary>
    private static NodeViewModelBase? ResolveReference(string reference, IReadOnlyDictionary<string, NodeViewModelBase> created, NodeViewModelBase[] existing, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(reference))
        {
            error = "missing task reference.";
            return null;
        }

        reference = reference.Trim();
        if (created.TryGetValue(reference, out NodeViewModelBase? node))
        {
            return node;
        }

        if (string.Equals(reference, "start", StringComparison.OrdinalIgnoreCase))
        {
            // Of several Start nodes, the first in editor order is used.
            StartNodeViewModel? start = existing.OfType<StartNodeViewModel>().FirstOrDefault();
            if (start == null)
            {
                error = "the workflow has no Start node.";
            }

            return start;
        }

        const string existingPrefix = "existing:";
        if (reference.StartsWith(existingPrefix, StringComparison.OrdinalIgnoreCase))
        {
            reference = reference.Substring(existingPrefix.Length);
        }

        // A Guid that matches no task still falls through to the name lookup.
        if (Guid.TryParse(reference, out Guid identifier))
        {
            NodeViewModelBase? byId = existing.FirstOrDefault(n => n.TaskInstance != null && n.TaskInstance.Identifier == identifier);
            if (byId != null)
            {
                return byId;
            }
        }

        NodeViewModelBase[] byName = existing
                                    .Where(n => n is not NodeGroupViewModel && n.TaskInstance != null && string.Equals(n.TaskInstance.Name, reference, StringComparison.OrdinalIgnoreCase))
                                    .ToArray();
        // Two tasks sharing a name make the reference ambiguous instead of one being picked.
        if (byName.Length == 1)
        {
            return byName[0];
        }

        error = byName.Length > 1 ? $"reference '{reference}' is ambiguous." : $"unknown task reference '{reference}'.";
        return null;
    }

    /// <summary>
    /// An explicit non-trigger entry from the plan wins. Otherwise the entry is the first new
    /// non-trigger node in plan order that no resolved connection enters. Returns null if every
    /// such node already has an incoming connection.
    /// </summary>
    private static NodeViewModelBase? ResolveEntry(AiWorkflowPlan plan, IReadOnlyDictionary<string, NodeViewModelBase> created, List<NodeViewModelBase> ordered, List<(NodeViewModelBase Source, string? Connector, NodeViewModelBase Target)> resolved)
    {
        if (!string.IsNullOrWhiteSpace(plan.Entry) && created.TryGetValue(plan.Entry!.Trim(), out NodeViewModelBase? entry) && entry is not TriggerNodeViewModel)
        {
            return entry;
        }

        return ordered.FirstOrDefault(n => n is not TriggerNodeViewModel && resolved.All(c => c.Target != n));
    }

    /// <summary>
    /// Considers free outputs only. Without a title it takes the first free one; with a title it
    /// tries an exact title, then a prefix. Returns null when no output is free, or when the title
    /// matches none of several distinctly named outputs.
    /// </summary>
    private static ConnectorViewModel? FindOutputConnector(NodeViewModelBase node, string? title)
    {
        ConnectorViewModel[] free = node.Output.Where(o => !o.IsConnected).ToArray();
        if (free.Length == 0)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            return free[0];
        }

        ConnectorViewModel? exact = free.FirstOrDefault(o => string.Equals(o.Title, title, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
        {
            return exact;
        }

        ConnectorViewModel? prefix = free.FirstOrDefault(o => o.Title != null && o.Title.StartsWith(title, StringComparison.OrdinalIgnoreCase));
        if (prefix != null)
        {
            return prefix;
        }

        // A single output port is the only candidate anyway (e.g. the default "Out" name does not have to be guessed).
        if (node.Output.Count == 1 || node.Output.All(o => string.Equals(o.Title, node.Output[0].Title)))
        {
            return free[0];
        }

        return null;
    }

    private static void ApplyVariables(IWorkflowTaskBase instance, AiWorkflowTask planTask, AiWorkflowPlanResult result, string id)
    {
        ApplyVariables(instance, planTask.OutputVariable, planTask.InputVariable, result, id);
    }

    /// <summary>
    /// Variable names are set by reflection on the runtime type and trimmed; missing or read-only
    /// properties are passed over without a warning by SetPropertyValue.
    /// </summary>
    private static void ApplyVariables(IWorkflowTaskBase instance, string? outputVariable, string? inputVariable, AiWorkflowPlanResult result, string id)
    {
        Type type = instance.GetType();
        if (!string.IsNullOrWhiteSpace(outputVariable))
        {
            SetPropertyValue(instance, type.GetProperty(nameof(IWorkflowTaskBase.CustomOutputVariableName)), outputVariable!.Trim(), result, id);
        }

        if (!string.IsNullOrWhiteSpace(inputVariable))
        {
            SetPropertyValue(instance, type.GetProperty(nameof(IWorkflowTaskBase.CustomInputVariableName)), inputVariable!.Trim(), result, id);
        }
    }

    private static void ApplyProperties(IWorkflowTaskBase instance, AiWorkflowTask planTask, AiWorkflowPlanResult result, string id)
    {
        ApplyProperties(instance, planTask.Properties, result, id);
    }

    /// <summary>
    /// Names match the catalog's editable properties case-insensitively. JSON nulls are skipped, so
    /// a plan cannot clear a value this way.
    /// </summary>
    private static void ApplyProperties(IWorkflowTaskBase instance, Dictionary<string, JToken>? properties, AiWorkflowPlanResult result, string id)
    {
        if (properties == null)
        {
            return;
        }

        Type type = instance.GetType();
        Dictionary<string, PropertyInfo> editable = AiWorkflowCatalogBuilder.GetEditableProperties(type)
                                                                            .ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        foreach ((string name, JToken value) in properties)
        {
            if (value is null || value.Type == JTokenType.Null)
            {
                continue;
            }

            if (!editable.TryGetValue(name, out PropertyInfo? property))
            {
                // A property that is not listed as editable is only accepted if it is a name/variable property.
                property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null || property.SetMethod == null
                    || property.Name is not (nameof(IWorkflowTaskBase.CustomInputVariableName) or nameof(IWorkflowTaskBase.CustomOutputVariableName) or nameof(IWorkflowTaskBase.Name)))
                {
                    result.Warnings.Add($"Task '{id}': property '{name}' does not exist on {type.Name} – ignored.");
                    continue;
                }
            }

            SetPropertyValue(instance, property, value, result, id);
        }
    }

    /// <summary>
    /// Conversion and assignment errors become a warning naming the task and property, and the
    /// caller goes on with the remaining values.
    /// </summary>
    private static void SetPropertyValue(object instance, PropertyInfo? property, object? rawValue, AiWorkflowPlanResult result, string id)
    {
        if (property == null || property.SetMethod == null)
        {
            return;
        }

        try
        {
            object? value = ConvertValue(rawValue, property.PropertyType);
            property.SetValue(instance, value);
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"Task '{id}': value for '{property.Name}' could not be applied ({ex.Message}).");
        }
    }

    /// <summary>
    /// For JSON tokens, string targets get plain text or compact JSON, and enums parse the token
    /// text. String tokens for other types drop through to the text path below; any other token
    /// goes through ToObject. Plain values pass through if they already fit, then try enum parsing,
    /// the type's string converter with invariant culture, and finally Convert.ChangeType. For
    /// example, the string "12" for an int property is read as invariant text by the converter.
    /// </summary>
    private static object? ConvertValue(object? rawValue, Type targetType)
    {
        // Nullable targets are handled through their underlying type, so "int?" follows the same
        // rules as "int".
        Type underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (rawValue is JToken token)
        {
            if (underlying == typeof(string))
            {
                // Primitive values are taken as their text, anything else is kept as compacted JSON.
                return token.Type is JTokenType.Integer or JTokenType.Float or JTokenType.String or JTokenType.Boolean ? token.ToString() : token.ToString(Newtonsoft.Json.Formatting.None);
            }

            if (underlying.IsEnum)
            {
                // Enum.Parse accepts member names and numeric text alike, ignoring case here.
                return Enum.Parse(underlying, token.ToString(), ignoreCase: true);
            }

            if (token.Type == JTokenType.String && underlying != typeof(string))
            {
                rawValue = token.ToString();
            }
            else
            {
                // The full target type is passed, so Json.NET itself handles nullable targets and
                // null-like tokens.
                return token.ToObject(targetType);
            }
        }

        if (rawValue == null)
        {
            return null;
        }

        if (underlying.IsInstanceOfType(rawValue))
        {
            return rawValue;
        }

        if (underlying.IsEnum)
        {
            return Enum.Parse(underlying, rawValue.ToString()!, ignoreCase: true);
        }

        TypeConverter converter = TypeDescriptor.GetConverter(underlying);
        if (rawValue is string text && converter.CanConvertFrom(typeof(string)))
        {
            return converter.ConvertFromInvariantString(text);
        }

        return Convert.ChangeType(rawValue, underlying, CultureInfo.InvariantCulture);
    }

    // ---------------------------------------------------------------- Layout

    /// <summary>
    /// Lays out the new tasks in columns by their depth in the flow, starting next to the selected node
    /// or to the right of the existing nodes so that the new flow starts on an unused canvas area.
    /// </summary>
    private static void LayoutNodes(List<NodeViewModelBase> nodes, List<(NodeViewModelBase Source, string? Connector, NodeViewModelBase Target)> connections, NodeViewModelBase[] existingNodes, NodeViewModelBase? selectedNode)
    {
        var newSet = new HashSet<NodeViewModelBase>(nodes);
        var depth = nodes.ToDictionary(n => n, _ => -1);
        // Roots are new nodes with no incoming connection from another new node; a connection from
        // an existing anchor does not stop a node being a root. If every node has one, as in a
        // cycle, the first node becomes the root.
        var roots = nodes.Where(n => connections.All(c => c.Target != n || !newSet.Contains(c.Source))).ToList();
        if (roots.Count == 0)
        {
            roots.Add(nodes[0]);
        }

        var queue = new Queue<NodeViewModelBase>();
        foreach (NodeViewModelBase root in roots)
        {
            depth[root] = 0;
            queue.Enqueue(root);
        }

        while (queue.Count > 0)
        {
            NodeViewModelBase current = queue.Dequeue();
            foreach ((NodeViewModelBase source, _, NodeViewModelBase target) in connections)
            {
                if (!ReferenceEquals(source, current) || !newSet.Contains(target))
                {
                    continue;
                }

                // Longest-path depth by repeated relaxation; the cap below nodes.Count keeps
                // cycles from raising depths forever. For A->B, A->C and B->C, C first gets depth
                // 1 from A, then depth 2 from B.
                int candidate = depth[current] + 1;
                if (depth[target] < candidate && candidate < nodes.Count)
                {
                    depth[target] = candidate;
                    queue.Enqueue(target);
                }
            }
        }

        // Nodes not reached from any root, such as members of a cycle that holds no root, go into
        // column 0.
        foreach (NodeViewModelBase node in nodes.Where(n => depth[n] < 0))
        {
            depth[node] = 0;
        }

        Point origin = GetOrigin(existingNodes, selectedNode);
        var rowInColumn = new Dictionary<int, int>();
        // Rows in a column follow plan order; two depth-1 nodes land at origin.X + 300, at
        // origin.Y and at origin.Y + 170.
        foreach (NodeViewModelBase node in nodes.OrderBy(n => depth[n]).ThenBy(nodes.IndexOf))
        {
            int column = depth[node];
            int row = rowInColumn.TryGetValue(column, out int value) ? value : 0;
            rowInColumn[column] = row + 1;
            node.Location = new Point(origin.X + column * ColumnSpacing, origin.Y + row * RowSpacing);
        }
    }

    /// <summary>
    /// Stacks new triggers in one column left of the Start node, offset by the first trigger's
    /// width plus the gap. They start one row below the existing trigger with the greatest Y, or
    /// level with Start; without a Start node they start at the fixed margin.
    /// </summary>
    private static void LayoutTriggers(List<TriggerNodeViewModel> triggers, NodeViewModelBase[] existingNodes)
    {
        if (triggers.Count == 0)
        {
            return;
        }

        var start = existingNodes.OfType<StartNodeViewModel>().FirstOrDefault();
        var existingTriggers = existingNodes.OfType<TriggerNodeViewModel>().ToArray();
        double left, top;
        if (start != null)
        {
            left = start.Location.X - triggers[0].NodeWidth - InsertGap;
            top = existingTriggers.Length > 0 ? existingTriggers.Max(t => t.Location.Y) + RowSpacing : start.Location.Y;
        }
        else
        {
            left = InsertGap;
            top = existingTriggers.Length > 0 ? existingTriggers.Max(t => t.Location.Y) + RowSpacing : InsertGap;
        }

        for (int index = 0; index < triggers.Count; index++)
        {
            triggers[index].Location = new Point(left, top + index * RowSpacing);
        }
    }

    /// <summary>
    /// Places new nodes right of the selected node at its top edge, else right of the bounding box
    /// of all non-group nodes, else at the margin on an empty canvas. A selected node at (100, 200)
    /// with width 200 gives (420, 200).
    /// </summary>
    private static Point GetOrigin(NodeViewModelBase[] existingNodes, NodeViewModelBase? selectedNode)
    {
        if (selectedNode != null && selectedNode is not NodeGroupViewModel && existingNodes.Contains(selectedNode))
        {
            return new Point(selectedNode.Location.X + selectedNode.NodeWidth + InsertGap, selectedNode.Location.Y);
        }

        NodeViewModelBase[] canvasNodes = existingNodes.Where(n => n is not NodeGroupViewModel).ToArray();
        if (canvasNodes.Length == 0)
        {
            return new Point(InsertGap, InsertGap);
        }

        Rect bounds = EditorViewModel.GetBoundingBox(canvasNodes, 0d, 15);
        return new Point(bounds.Right + InsertGap, bounds.Top);
    }
}
