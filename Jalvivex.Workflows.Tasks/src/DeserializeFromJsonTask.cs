/*
 * Turns UTF-8 JSON bytes from the task input into an object and emits it. The serializer settings
 * come from the workflow. The target type is taken from ResolveType, or else from a Type input.
 * With no type, Json.NET builds its own generic representation, which is JObject or JArray for
 * objects and arrays.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions", "Serialization")]
    [WorkflowTaskInputDefinition(typeof(byte[]), Description = "Expects the JSON data as byte[].", IsRequired = true, IsDefault = true)]
    [WorkflowTaskInputDefinition(typeof(Type), Description = "You can provide a special type", IsOptional = true)]
    [WorkflowTaskOutputDefinition(typeof(object), Description = "Emits the deserialized object.", IsDefault = true)]
    [Description("A task that deserializes JSON data to an object of the given type.")]
    public sealed class DeserializeFromJsonTask : JsonTask
    {
        public DeserializeFromJsonTask()
        {
            Name = "Deserialize to JSON Task";
        }
        

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // The byte[] input is required: Encoding.GetString throws ArgumentNullException when
            // no bytes were supplied.
            string vJsonString = Encoding.UTF8.GetString(GetInput<byte[]>(context));
            var jsonSettings = Workflow.GetJsonSerializerSettings(null);
            // A type from ResolveType takes precedence over a Type input; both being null selects
            // the untyped branch below.
            var type = ResolveType(context) ?? GetInput<Type>(context);

            if (type == null)
            {
                // Without a target type, Json.NET returns a JObject, JArray or plain value
                // matching the JSON, rather than a domain object.
                var vResult = Newtonsoft.Json.JsonConvert.DeserializeObject(vJsonString, jsonSettings);
                SetOutput(context, vResult);
            }
            else
            {
                var vResult = Newtonsoft.Json.JsonConvert.DeserializeObject(vJsonString, type, jsonSettings);
                SetOutput(context, vResult);
            }

            return Task.FromResult(true);
        }

        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }
    }
}
