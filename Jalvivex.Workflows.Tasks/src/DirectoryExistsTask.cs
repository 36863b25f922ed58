/*
 * Checks whether a directory exists and emits the answer as a bool, without changing anything on
 * disk. The path comes from the Directory Path expression, then a DirectoryInfo input, then a
 * string input.
 */
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O",
        IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Folder.png")]
    [WorkflowTaskInputDefinition(typeof(DirectoryInfo), Description = "Can process a directory info containing the path.", IsDefault = true, IsOptional = true)]
    [WorkflowTaskInputDefinition(typeof(string), Description = "Can process a string containing the path.", IsOptional = true, IsDefault = false)]
    [WorkflowTaskOutputDefinition(typeof(bool), Description = "Returns a bool that indicates if the directory exists or not.", IsDefault = true)]
    [Description("Checks if a directory exists")]
    public sealed class DirectoryExistsTask : ExpressionWorkflowTaskBase
    {
        [Category("0 - Task Specific")]
        [DisplayName("Directory Path")]
        [Description("The directory path to check. You can use previously defined variables here as well.")]
        public string DirectoryPath
        {
            // Directory Path is stored in the inherited expression, so ResolveExpression in
            // DoAsync reads it.
            get => Expression;
            set => Expression = value;
        }

        // legacy 'Expression' property still deserializable for old workflow definitions,
        // but never persisted or shown in the designer grid
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [System.Obsolete("Use DirectoryPath instead. Kept for loading legacy workflows.")]
        public new string Expression
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Returning false keeps Expression out of serializers that follow the
        /// ShouldSerialize&lt;Name&gt; convention; DirectoryPath holds the same value.
        /// </summary>
        public bool ShouldSerializeExpression()
        {
            return false;
        }

        public DirectoryExistsTask()
        {
            Name = "Directory Exists Task";
        }

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // The first non-null source wins, in the same order as in the delete tasks; all three
            // being null leaves the path null.
            string vFileName = ResolveExpression<string>(true) ?? GetInput<DirectoryInfo>(context)?.FullName ?? GetInput<string>(context);
            // Directory.Exists does not throw for a null, empty or malformed path, or for a file
            // path; it returns false. So the task always completes with a bool output.
            SetOutput(context, Directory.Exists(vFileName));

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
