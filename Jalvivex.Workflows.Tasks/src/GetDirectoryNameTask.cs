/*
 * Emits the directory part of a path, everything before its last separator, as a string output.
 * The path comes from the resolved expression, else the FullName of a DirectoryInfo input, else a
 * string input. For a DirectoryInfo this gives the folder that contains it, not the folder itself.
 * No path is checked for, so a null path is passed on as a null output.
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
    /// A task that gets a directory name from a directory info or a full path
    /// </summary>
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Folder.png")]
    [WorkflowTaskInputDefinition(typeof(DirectoryInfo), Description = "A directory info object", IsDefault = true, IsOptional = true)]
    [WorkflowTaskInputDefinition(typeof(string), Description = "The full path", IsDefault = false, IsOptional = true)]
    [WorkflowTaskOutputDefinition(typeof(string), Description = "Emits the directory's name of the given path", IsDefault = true)]
    [Description("Gets the directory name of a given path")]
    public sealed class GetDirectoryNameTask : ExpressionWorkflowTaskBase
    {
        /// <summary>
        /// The expression to be used for input e.g. the full path to a directory
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Path")]
        [Description("The path to get the directory name from. You can use previously defined variables here as well.")]
        public string SourcePath
        {
            // Shares one base value with the hidden Expression property below.
            get { return Expression; }
            set { Expression = value; }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use SourcePath instead. Kept for loading legacy workflows.")]
        public new string Expression
        {
            get { return base.Expression; }
            set { base.Expression = value; }
        }

        /// <summary>
        /// Returning false keeps the old Expression name out of the output of serializers that
        /// honour the ShouldSerialize pattern.
        /// </summary>
        public bool ShouldSerializeExpression()
        {
            return false;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public GetDirectoryNameTask()
        {
            Name = @"Get Directory Name Task";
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
                     ?? GetInput<DirectoryInfo>(context)?.FullName
                     ?? GetInput<string>(context);
            // Path.GetDirectoryName works on the text alone: on Windows C:\data\reports gives
            // C:\data, C:\data\reports\ gives C:\data\reports, and a root such as C:\ or a null
            // path gives null.
            var fileName = Path.GetDirectoryName(path);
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
           // Nothing is prepared or released, so both hooks report success.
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
