/*
 * Wraps the configured file path in a FileInfo and emits it as the default output, so later steps
 * can read its properties. Only the resolved expression supplies the path; the task declares no
 * inputs and reads none. FilePath and the hidden legacy Expression share one stored value in the
 * base class.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that gets an file info object from a given path
    /// </summary>
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Folder.png")]
    [WorkflowTaskOutputDefinition(typeof(FileInfo), Description = "Emits the file info of the given path", IsDefault = true)]
    public sealed class GetFileInfoTask : ExpressionWorkflowTaskBase
    {
        /// <summary>
        /// The expression to be used for input e.g. the full path to a file
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("File Path")]
        [Description("The file path to get the file info from. You can use previously defined variables here as well.")]
        public string FilePath
        {
            // Forwards through the hidden Expression to the base value.
            get { return Expression; }
            set { Expression = value; }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use FilePath instead. Kept for loading legacy workflows.")]
        public new string Expression
        {
            get { return base.Expression; }
            set { base.Expression = value; }
        }

        /// <summary>
        /// Returning false means serializers following the ShouldSerialize pattern save the path
        /// under FilePath only.
        /// </summary>
        public bool ShouldSerializeExpression()
        {
            return false;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public GetFileInfoTask()
        {
            Name = @"Get File Info Task";
        }

        /// <summary>
        /// Perform a WOM Task asynchronously.
        /// </summary>
        /// <param name="context">The context to use when performing the task</param>
        /// <returns>True if performed successfully</returns>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Get info from path
            var path = ResolveExpression<string>();
            // FileInfo does not require the file to exist, so Exists can be checked downstream; a
            // null path throws ArgumentNullException and no output is set.
            var fileInfo = new FileInfo(path);
            // send it as the output
            SetOutput(context, fileInfo);

            return Task.FromResult(true);
        }

        /// <summary>
        /// Does task setup
        /// </summary>
        /// <returns>True if setup succeeded</returns>
        protected override Task<bool> DoSetupAsync()
        {
            // No resources are held, so setup and tear-down only report success.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Does task tear-down
        /// </summary>
        /// <returns>True if tear-down succeeded</returns>
        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }
    }
}
