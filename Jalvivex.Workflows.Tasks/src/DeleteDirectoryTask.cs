/*
 * Deletes a directory and emits true if it was deleted, or false if no directory exists at the
 * path. The path comes from the Directory Path expression first. Failing that, it comes from a
 * DirectoryInfo input, then from a string input. Recursive controls whether contents are removed
 * as well.
 */
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O",
        ContentProperty = nameof(DirectoryPath),
        IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.DeleteFile.png")]
    [WorkflowTaskInputDefinition(typeof(DirectoryInfo), Description = "Can process a directory info containing the path.", IsDefault = true, IsOptional = true)]
    [WorkflowTaskInputDefinition(typeof(string), Description = "Can process a string containing the path.", IsDefault = false, IsOptional = true)]
    [WorkflowTaskOutputDefinition(typeof(bool), Description = "Returns a bool that indicates if the directory was deleted or not.", IsDefault = true)]
    [Description("A task that deletes a directory")]
    public sealed class DeleteDirectoryTask : ExpressionWorkflowTaskBase
    {
        [Category("0 - Task Specific")]
        [DisplayName("Directory Path")]
        [Description("The directory path to delete. You can use previously defined variables here as well.")]
        public string DirectoryPath
        {
            // Directory Path is stored in the inherited expression, so it is what
            // ResolveExpression reads in DoAsync.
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
        /// Returning false makes serializers that follow the ShouldSerialize&lt;Name&gt; convention
        /// skip Expression; the value is still saved through DirectoryPath.
        /// </summary>
        public bool ShouldSerializeExpression()
        {
            return false;
        }

        [Category("0 - Task Specific")]
        [DisplayName("Recursive")]
        [Description("Delete directory recursively.")]
        public bool Recursive { get; set; } = true;

        public DeleteDirectoryTask()
        {
            Name = "Delete Directory Task";
        }

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // The first non-null source wins: expression, then DirectoryInfo.FullName, then the
            // string input. If all are null, the path is null.
            string vDirectoryPath = ResolveExpression<string>(true) ?? GetInput<DirectoryInfo>(context)?.FullName ?? GetInput<string>(context);
            // Directory.Exists returns false for a null, empty or invalid path, or for a path that
            // names a file, so these cases produce false rather than an exception.
            if (Directory.Exists(vDirectoryPath))
            {
                // With Recursive false, Directory.Delete throws an IOException for a non-empty
                // directory. The exception propagates, and no output is set.
                Directory.Delete(vDirectoryPath, Recursive);
                SetOutput(context, true);
            }
            else
            {
                SetOutput(context, false);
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
