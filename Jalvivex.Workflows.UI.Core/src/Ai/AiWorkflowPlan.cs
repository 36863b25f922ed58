using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalvivex.Workflows.UI.Core.Ai
{
    /// <summary>
    /// The structured change the model asked for, parsed out of its reply: new tasks,
    /// connections, adjustments and removals for the open document.
    /// </summary>
    public sealed class AiWorkflowPlan
    {
        /// <summary>The reference a task uses to mean the start task of the open document.</summary>
        public const string StartReference = "start";

        /// <summary>A prefix a task reference uses to name an existing task by its display name.</summary>
        public const string ExistingPrefix = "existing:";

        /// <summary>A person-facing line describing what the changes do.</summary>
        [JsonProperty("summary")]
        public string Summary { get; set; }

        /// <summary>The existing task the new tasks hang off of: "start" or "existing:{name}".</summary>
        [JsonProperty("entry")]
        public string Entry { get; set; }

        /// <summary>
        /// A question for the person instead of a change, used when something important is
        /// ambiguous or missing.
        /// </summary>
        [JsonProperty("question")]
        public string Question { get; set; }

        /// <summary>Whether the host should re-read the saved document into its engine afterwards.</summary>
        [JsonProperty("pushToHost")]
        public bool PushToHost { get; set; }

        /// <summary>A new display name for the workflow, when the person asked for one.</summary>
        [JsonProperty("workflowName")]
        public string WorkflowName { get; set; }

        /// <summary>
        /// A request for the host to perform, carrying the action and any tuning the
        /// person asked for.
        /// </summary>
        [JsonProperty("host")]
        public AiWorkflowHostRequest Host { get; set; }

        /// <summary>The task to start the execution from.</summary>
        [JsonProperty("run")]
        public string Run { get; set; }

        /// <summary>
        /// A run is requested when the start reference holds any non-blank text.
        /// </summary>
        [JsonIgnore]
        public bool HasRunRequest => !string.IsNullOrWhiteSpace(this.Run);

        /// <summary>
        /// Tasks the reply adds; connections and entry refer to them by Id.
        /// </summary>
        [JsonProperty("tasks")]
        public List<AiWorkflowTask> Tasks { get; set; } = new List<AiWorkflowTask>();

        [JsonProperty("connections")]
        public List<AiWorkflowConnection> Connections { get; set; } = new List<AiWorkflowConnection>();

        /// <summary>Adjustments to tasks already in the document.</summary>
        [JsonProperty("updates")]
        public List<AiWorkflowTaskUpdate> Updates { get; set; } = new List<AiWorkflowTaskUpdate>();

        /// <summary>Names of tasks to delete.</summary>
        [JsonProperty("removeTasks")]
        public List<string> RemoveTasks { get; set; } = new List<string>();

        /// <summary>Connections to delete on their own, leaving both tasks in place.</summary>
        [JsonProperty("removeConnections")]
        public List<AiWorkflowConnection> RemoveConnections { get; set; } = new List<AiWorkflowConnection>();

        /// <summary>
        /// Null is checked because a caller may have replaced the list.
        /// </summary>
        [JsonIgnore]
        public bool HasTasks => this.Tasks != null && this.Tasks.Count > 0;

        [JsonIgnore]
        public bool HasUpdates => Updates != null && Updates.Count > 0;

        [JsonIgnore]
        public bool HasRemovals => (RemoveTasks != null && RemoveTasks.Count > 0) ||
                                   (RemoveConnections != null && RemoveConnections.Count > 0);

        /// <summary>
        /// Only a name with visible characters counts as a rename.
        /// </summary>
        [JsonIgnore]
        public bool HasWorkflowRename => !string.IsNullOrWhiteSpace(WorkflowName);

        /// <summary>
        /// Connections alone count as a change, and HasPlanMembers looks for "connections",
        /// so a reply holding only connections is unwrapped from a wrapper object.
        /// </summary>
        [JsonIgnore]
        public bool HasChanges =>
            this.HasTasks || this.HasUpdates || this.HasRemovals || this.HasWorkflowRename ||
            (this.Connections != null && this.Connections.Count > 0);

        /// <summary>
        /// PushToHost on its own is enough, even with no host action named.
        /// </summary>
        [JsonIgnore]
        public bool HasHostRequest => this.PushToHost || (this.Host != null && !this.Host.IsEmpty);

        /// <summary>
        /// Pulls the plan out of a model reply. Tolerates leading or trailing prose by
        /// scanning for the outermost braces.
        /// </summary>
        public static bool TryParse(string reply, out AiWorkflowPlan plan, out string error)
        {
            plan = null;
            error = null;

            // Null, empty and all-whitespace replies are rejected before any scanning.
            if (string.IsNullOrWhiteSpace(reply))
            {
                error = "The model returned an empty reply.";
                return false;
            }

            var json = ExtractJsonObject(reply);
            if (json == null)
            {
                error = "The reply does not contain a JSON object.";
                return false;
            }

            try
            {
                var token = JObject.Parse(json);

                // When the object at this level carries no plan members of its own,
                // unwrap to the first nested object that does.
                if (!HasPlanMembers(token))
                {
                    // Only one level is searched, in property order, and the first match wins; a
                    // plan nested two levels deep is not found and the outer object is converted
                    // as is.
                    var nested = token.Properties()
                                      .Select(p => p.Value as JObject)
                                      .FirstOrDefault(HasPlanMembers);
                    if (nested != null)
                        token = nested;
                }

                // Unknown members are ignored and null values leave the property initializers in
                // place, so a partial reply still converts.
                plan = token.ToObject<AiWorkflowPlan>(JsonSerializer.Create(new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Ignore,
                    NullValueHandling = NullValueHandling.Ignore
                }));

                // A literal null token converts to null rather than throwing, so it is caught
                // here.
                if (plan == null)
                {
                    error = "The reply could not be converted into a workflow plan.";
                    return false;
                }

                // Members the reply set to null, or that the serializer left null, are restored to
                // empty lists so callers can iterate without null checks.
                plan.Tasks ??= new List<AiWorkflowTask>();
                plan.Connections ??= new List<AiWorkflowConnection>();
                plan.Updates ??= new List<AiWorkflowTaskUpdate>();
                plan.RemoveTasks ??= new List<string>();
                plan.RemoveConnections ??= new List<AiWorkflowConnection>();
                return true;
            }
            catch (Exception ex)
            {
                error = "The reply is not valid JSON: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Whether a JSON object reads as a change plan rather than a wrapper around one,
        /// judged by whether it carries at least one of the plan's own members.
        /// </summary>
        private static bool HasPlanMembers(JObject token)
        {
            // The test is presence, not content: a member set to null or an empty array still
            // marks the object as a plan, so "tasks": [] at the top level stops any unwrapping.
            return token != null &&
                   (token["tasks"] != null ||
                    token["connections"] != null ||
                    token["question"] != null ||
                    token["updates"] != null ||
                    token["removeTasks"] != null ||
                    token["removeConnections"] != null ||
                    token["workflowName"] != null ||
                    token["host"] != null ||
                    token["pushToHost"] != null ||
                    token["run"] != null);
        }

        private static string ExtractJsonObject(string text)
        {
            // The first opening brace and the last closing brace bound the span, so prose holding
            // braces before or after the JSON widens it and the parse then fails; two objects in
            // one reply become one invalid span.
            var start = text.IndexOf('{');
            var end = text.LastIndexOf('}');
            // A closing brace before the first opening brace, or none at all, means there is no
            // object to take.
            if (start < 0 || end <= start)
                return null;

            return text.Substring(start, end - start + 1);
        }
    }

    /// <summary>A new node to add, identified within the reply by its id.</summary>
    public sealed class AiWorkflowTask
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("outputVariable")]
        public string OutputVariable { get; set; }

        [JsonProperty("inputVariable")]
        public string InputVariable { get; set; }

        /// <summary>
        /// Property values stay raw JSON so each task type can read its own shapes.
        /// </summary>
        [JsonProperty("properties")]
        public Dictionary<string, JToken> Properties { get; set; } = new Dictionary<string, JToken>();
    }

    /// <summary>An adjustment to a task the document already holds, keyed by that task.</summary>
    public sealed class AiWorkflowTaskUpdate
    {
        /// <summary>The task to adjust: "start" or "existing:{name}".</summary>
        [JsonProperty("target")]
        public string Target { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("outputVariable")]
        public string OutputVariable { get; set; }

        [JsonProperty("inputVariable")]
        public string InputVariable { get; set; }

        [JsonProperty("properties")]
        public Dictionary<string, JToken> Properties { get; set; } = new Dictionary<string, JToken>();
    }

    /// <summary>A link between two tasks.</summary>
    public sealed class AiWorkflowConnection
    {
        /// <summary>
        /// A task reference: a new task's id, "start" or "existing:{name}".
        /// </summary>
        [JsonProperty("from")]
        public string From { get; set; }

        /// <summary>The output to leave by.</summary>
        [JsonProperty("output")]
        public string Output { get; set; }

        /// <summary>
        /// A task reference in the same forms as From.
        /// </summary>
        [JsonProperty("to")]
        public string To { get; set; }
    }

    /// <summary>A request for the host to perform an action, with optional tuning.</summary>
    public sealed class AiWorkflowHostRequest
    {
        /// <summary>What to do: "check", "sync", "provision", "enable", "disable" or "setup".</summary>
        [JsonProperty("action")]
        public string Action { get; set; }

        /// <summary>Tuning for the action, left out when the defaults are wanted.</summary>
        [JsonProperty("options")]
        public AiWorkflowHostOptions Options { get; set; }

        /// <summary>
        /// A request counts as empty only when it names no action and carries no tuning; options
        /// alone keep it non-empty.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => string.IsNullOrWhiteSpace(this.Action) &&
                               (this.Options == null || this.Options.IsEmpty);
    }

    /// <summary>Optional tuning carried on a host request.</summary>
    public sealed class AiWorkflowHostOptions
    {
        [JsonProperty("scheduleBehavior")]
        public string ScheduleBehavior { get; set; }

        [JsonProperty("cronExpression")]
        public string CronExpression { get; set; }

        /// <summary>
        /// Null means the reply left retries unset, which IsEmpty relies on.
        /// </summary>
        [JsonProperty("maxRetries")]
        public int? MaxRetries { get; set; }

        [JsonProperty("tags")]
        public string Tags { get; set; }

        /// <summary>
        /// Tags is tested for null rather than whitespace, so an empty tags string counts as tuning
        /// while a blank schedule or cron string does not.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => string.IsNullOrWhiteSpace(this.ScheduleBehavior) &&
                               string.IsNullOrWhiteSpace(this.CronExpression) &&
                               this.MaxRetries == null &&
                               this.Tags == null;
    }

    /// <summary>What a plan did once it was applied, including what it had to drop.</summary>
    public sealed class AiWorkflowPlanResult
    {
        public int InsertedTasks { get; set; }

        public int CreatedConnections { get; set; }

        public int UpdatedTasks { get; set; }

        public int RemovedTasks { get; set; }

        public int RemovedConnections { get; set; }

        /// <summary>Whether the workflow was given a new display name.</summary>
        public bool WorkflowRenamed { get; set; }

        /// <summary>
        /// Notes on parts of the plan that could not be applied.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Warnings do not affect success: a plan whose every change was dropped reports failure
        /// even when it produced warnings. Example: 0 inserted, 0 linked, 0 updated, 0 removed and
        /// no rename gives false.
        /// </summary>
        public bool Success => this.InsertedTasks + this.CreatedConnections + this.UpdatedTasks +
                               this.RemovedTasks + this.RemovedConnections > 0 || this.WorkflowRenamed;
    }
}
