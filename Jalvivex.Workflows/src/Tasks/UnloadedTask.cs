/*
 * Stands in for a task whose type could not be loaded, keeping the unresolved type name so the
 * workflow can be saved again; its run, setup and teardown do no work and all return false.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Newtonsoft.Json;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    ///     A placeholder task used when the original task type cannot be loaded.
    ///     Preserves the original type information so it can be re-serialized correctly.
    /// </summary>
    [WorkflowTaskCategory("Core")]
    [DisplayName("Unloaded Task")]
    [Description("The original task type could not be loaded. The required assembly or type may be missing.")]
    public sealed class UnloadedTask : WorkflowTaskBase
    {
        /// <summary>
        /// Left out of the JsonIgnore set, so the unresolved type name is serialized with the task.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Original Type")]
        [Description("The fully qualified type name that could not be resolved")]
        public string OriginalTypeName { get; set; }

        /// <summary>
        /// Constant true, kept out of JSON and the property grid so code can check for a
        /// placeholder without a type test.
        /// </summary>
        [JsonIgnore]
        [Browsable(false)]
        public bool IsUnloaded => true;

        public UnloadedTask()
        {
            Name = "⚠ Unloaded Task";
        }

        /// <summary>
        /// Completes at once without reading or changing the context.
        /// </summary>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            return Task.FromResult(false);
        }

        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(false);
        }

        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(false);
        }
    }
}
