/*
 * Deletes a single file and emits true if it was deleted, or false if no file exists at the path.
 * The path comes from the File Path expression, then a FileInfo input, then a string input. Errors
 * during deletion are not caught and propagate to the workflow.
 */
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O",
        ContentProperty = nameof(FilePath),
        IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.DeleteFile.png")]
    [WorkflowTaskInputDefinition(typeof(FileInfo), Description = "Can process a file info containing the file path.", IsOptional = false, IsDefault = true)]
    [WorkflowTaskInputDefinition(typeof(string), Description = "Can process a string containing the file path.", IsOptional = false, IsDefault = false)]
    [WorkflowTaskOutputDefinition(typeof(bool), Description = "Returns a bool that indicates if the file was deleted or not.", IsDefault = true)]
    [Description("A task that deletes a file.")]
    public sealed class DeleteFileTask : ExpressionWorkflowTaskBase
    {
        [Category("0 - Task Specific")]
        [DisplayName("File Path")]
        [Description("The file path to delete. You can use previously defined variables here as well.")]
        public string FilePath
        {
            // File Path is stored in the inherited expression, so ResolveExpression in DoAsync
            // reads and resolves it.
            get => Expression;
            set => Expression = value;
        }

        // legacy 'Expression' property still deserializable for old workflow definitions,
        // but never persisted or shown in the designer grid
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [System.Obsolete("Use FilePath instead. Kept for loading legacy workflows.")]
        public new string Expression
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Returning false keeps Expression out of serializers that honour the
        /// ShouldSerialize&lt;Name&gt; convention; FilePath carries the same value.
        /// </summary>
        public bool ShouldSerializeExpression()
        {
            return false;
        }

        public DeleteFileTask()
        {
            Name = "Delete File Task";
        }

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Sources are tried in order: resolved expression, FileInfo.FullName, string input. A
            // null from every source leaves the path null.
            string vFileName = ResolveExpression<string>(true) ?? GetInput<FileInfo>(context)?.FullName ?? GetInput<string>(context);
            // File.Exists returns false for a null or invalid path and for a directory path, so
            // the task then outputs false without throwing.
            if (File.Exists(vFileName))
            {
                File.Delete(vFileName);
                // True is emitted only after File.Delete returned; a locked or read-only file
                // makes it throw, and no output is set.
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
