/*
 * Turns the task's default input object into UTF-8 JSON bytes and emits them as the default
 * output. The serializer settings come from the owning workflow, so formatting and type handling
 * follow what that workflow configures. Setup and tear down have nothing to prepare.
 */
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Constants;
using Newtonsoft.Json;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that serializes an object to JSON
    /// </summary>
    [WorkflowTaskCategory("Core Extensions", "Serialization")]
    [WorkflowTaskInputDefinition(typeof(object), Description = "The object that should get serialized", IsRequired = true, IsDefault = true)]
    [WorkflowTaskOutputDefinition(typeof(byte[]), Description = "Emits the serialized data", IsDefault = true)]
    [Description("A task that serializes an object to JSON")]
    public sealed class SerializeToJsonTask : JsonTask
    {
        #region Hidden Base Members
        /// <inheritdoc cref="WorkflowTaskBase.Expression"/>
        [Browsable(false)]
        [JsonIgnore]
        public new string Expression { get; set; }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SerializeToJsonTask" /> class.
        /// </summary>
        public SerializeToJsonTask()
        {
            // Set some default properties
            Name = "Serialize to JSON Task";
        }

        /// <summary>
        /// Does the set up work.
        /// </summary>
        /// <returns></returns>
        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Does the actual work.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // If the input resolves to null, JsonConvert emits the text null, so the output
            // becomes those four bytes.
            var input = GetInput<object>(context, null);

            // The settings are fetched on every run rather than kept in a field, so changes to the
            // workflow's settings apply on the next execution.
            var settings = Workflow.GetJsonSerializerSettings();

            var json = JsonConvert.SerializeObject(input, settings);

            // Encoding.UTF8.GetBytes never adds a byte order mark, so {"a":1} becomes exactly 7
            // bytes.
            var bytes = Encoding.UTF8.GetBytes(json);

            SetOutput(context, bytes);

            // Returning true lets the engine go on to run this task's children.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Does the tear down work.
        /// </summary>
        /// <returns></returns>
        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }
    }
}
