/*
 * Emits the last part of a path, the file name with its extension, as a string. The path comes
 * from the resolved expression, else the FullName of a FileInfo input, else a string input; unlike
 * the directory tasks, these inputs are not marked optional. A null path is not rejected and gives
 * a null output.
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
    /// A task that gets an file name from a file info or a full path
    /// </summary>
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Folder.png")]
    [WorkflowTaskInputDefinition(typeof(FileInfo), Description = "A file info object", IsDefault = true)]
    [WorkflowTaskInputDefinition(typeof(string), Description = "The full path", IsDefault = false)]
    [WorkflowTaskOutputDefinition(typeof(string), Description = "Emits the file's name of the given path", IsDefault = true)]
    [Description("Gets the file name of a given path")]
    public sealed class GetFileNameTask : ExpressionWorkflowTaskBase
    {
        /// <summary>
        /// The expression (file path) to be used for input
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("File Path")]
        [Description("The file path to get the file name from. You can use previously defined variables here as well.")]
        public string FilePath
        {
            // One stored value is shared with the hidden Expression below.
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
        /// Returning false lets serializers following the ShouldSerialize pattern save the path
        /// under FilePath only.
        /// </summary>
        public bool ShouldSerializeExpression()
        {
            return false;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public GetFileNameTask()
        {
            Name = @"Get File Name Task";
        }

        /// <summary>
        /// Performs a Wom Task Asynchronously
        /// </summary>
        /// <param name="context">The data context to use when performing the task</param>
        /// <returns>True if performed successfully</returns>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Get info from path
            var path = ResolveExpression<string>() 
                     ?? GetInput<FileInfo>(context)?.FullName
                     ?? GetInput<string>(context);
            // Path.GetFileName works on the text alone and does not check the disk: on Windows
            // C:\data\report.txt gives report.txt, a path ending in a separator such as C:\data\
            // gives an empty string, and null gives null.
            var fileName = Path.GetFileName(path);
            // send it as the output
            SetOutput(context, fileName);

            return Task.FromResult(true);
        }

        /// <summary>
        /// Does task setup
        /// </summary>
        /// <returns>True if setup succeeded</returns>
        protected override Task<bool> DoSetupAsync()
        {
            // Nothing is held, so both hooks report success.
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
