/*
 * Takes a file path from the New Path expression or from an incoming FileInfo or string, keeps
 * only its file name, and joins that name onto the resolved New Path to build a destination path.
 * The resulting path is emitted twice, as a string and as a FileInfo, so later steps can take
 * either type. Nothing on disk is moved, copied or checked.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Base;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// Task to replace the file path of the attachment.
    /// </summary>
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Converter.png")]
    [WorkflowTaskInputDefinition(typeof(FileInfo), Description = "A file info object", IsDefault = true)]
    [WorkflowTaskInputDefinition(typeof(string), Description = "The full path", IsDefault = false)]
    [WorkflowTaskOutputDefinition(typeof(FileInfo), Description = "Emits a file info of the altered file path", IsDefault = true)]
    [WorkflowTaskOutputDefinition(typeof(string), Description = "Emits the full path of the altered file path", IsDefault = true)]
    [Description("Replaces the path of the given file.")]
    public sealed class ReplaceFilePathTask : ExpressionWorkflowTaskBase
    {
        /// <see cref="ReplaceFilePathTask"/> for documentation.
        [Category("0 - Task Specific")]
        [DisplayName("New Path")]
        public string NewPath
        {
            // NewPath keeps its value in the inherited Expression, so ResolveExpression in DoAsync
            // reads whatever the designer entered here.
            get => Expression;
            set => Expression = value;
        }

        /// <summary>
        /// Legacy alias for NewPath. Serialized under the old name so older workflows still load; hidden from the designer.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use NewPath instead. Kept for loading legacy workflows.")]
        public new string Expression
        {
            // Hiding the base member with new lets the attributes here keep it out of the
            // designer, while values saved under the old name still reach the same storage.
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// We never want to (de)serialize the base class's old Expression property.
        /// For NewPath is used instead.
        /// </summary>
        public bool ShouldSerializeExpression() => false;

        #region Constructors

        /// <inheritdoc />
        public ReplaceFilePathTask() : base() => Name = "Replace File Path Task";

        #endregion Constructors

        #region Methods

        /// <inheritdoc/>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Get the file name from the input or expression - Prefer the input
            var name = Path.GetFileName(
                GetInput<FileInfo>(context)?.FullName ??
                GetInput<string>(context) ??
                ResolveExpression<string>(true)
            );
            // Path.Combine places the file name under the resolved New Path; for example, a folder
            // D:\out and a name a.txt give D:\out\a.txt. An empty New Path leaves the bare name.
            var newFile = Path.Combine(ResolveExpression<string>(true) ?? String.Empty, name);

            // Set the outputs
            SetOutput(context, newFile);
            // Constructing a FileInfo only wraps the path, so the file does not have to exist at
            // this point.
            SetOutput(context, new FileInfo(newFile));

            // Return the result
            return Task.FromResult(true);
        }

        /// <inheritdoc/>
        protected override Task<bool> DoSetupAsync() => Task.FromResult(true);

        /// <inheritdoc/>
        protected override Task<bool> DoTearDownAsync() => Task.FromResult(true);

        #endregion Methods
    }
}
