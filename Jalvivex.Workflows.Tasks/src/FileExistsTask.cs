/*
 * Reports whether a file exists at a path taken from the task's expression or from its inputs.
 * FilePath and the hidden Expression both read and write the base Expression, so one value serves
 * both new and legacy workflows, and ShouldSerializeExpression keeps the legacy name out of saved
 * output. DoAsync writes the File.Exists result as a bool output.
 */
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Folder.png")]
    [WorkflowTaskInputDefinition(typeof(FileInfo), Description = "Can process a file info containing the file path.", IsDefault = true, IsOptional = true)]
    [WorkflowTaskInputDefinition(typeof(string), Description = "Can process a string containing the file path.", IsDefault = false, IsOptional = true)]
    [WorkflowTaskOutputDefinition(typeof(bool), Description = "Returns a bool that indicates if the file exists or not.", IsDefault = true)]
    [Description("Checks if a file exists")]
    public sealed class FileExistsTask : ExpressionWorkflowTaskBase
    {
        /// <summary>
        ///     Gets or sets the file path to check.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("File Path")]
        [Description("The file path to check. You can use previously defined variables here as well.")]
        public string FilePath
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Hides the base Expression from designers so only FilePath shows, while loaders that
        /// still set Expression fill the same stored value.
        /// </summary>
        [System.Obsolete("Use FilePath instead. Kept for loading legacy workflows.")]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public new string Expression
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Returning false follows the ShouldSerialize&lt;Property&gt; convention, which tells
        /// serializers that honor it to skip Expression.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA1822:Mark members as static", Justification = "Required for serializer to omit legacy Expression property.")]
        public bool ShouldSerializeExpression() => false;

        /// <summary>
        ///     Initializes a new instance of the <see cref="FileExistsTask" /> class.
        /// </summary>
        public FileExistsTask()
        {
            Name = "File Exists Task";
        }

        /// <inheritdoc />
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // The order is the resolved expression first, then the full path of a FileInfo input,
            // then a string input; ?? checks only for null, so an empty resolved expression is
            // used rather than falling through.
            var filePath = ResolveExpression<string>()
                           ?? GetInput<FileInfo>(context)?.FullName
                           ?? GetInput<string>(context);

            // File.Exists returns false rather than throwing for null, empty or invalid paths and
            // for directories, so the output is false when no source yields a path.
            SetOutput(context, File.Exists(filePath));
            return Task.FromResult(true);
        }

        /// <inheritdoc />
        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        /// <inheritdoc />
        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }
    }
}
