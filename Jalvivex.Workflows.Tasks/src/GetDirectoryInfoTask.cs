/*
 * Builds a DirectoryInfo from the configured path and emits it as the task's default output for
 * the next step. The path comes only from the resolved expression; unlike the list and name tasks,
 * no incoming value is read. DirectoryPath and the hidden Expression read and write one value kept
 * in the base class, so workflows saved under the old name still load.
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
    /// A task that gets a directory info from a given path
    /// </summary>
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Folder.png")]
    [WorkflowTaskOutputDefinition(typeof(DirectoryInfo), Description = "Emits the directory info of the given path", IsDefault = true)]
    public sealed class GetDirectoryInfoTask : ExpressionWorkflowTaskBase
    {
        /// <summary>
        /// The expression to be used for input e.g. the full path to a directory
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Directory Path")]
        [Description("The path to get the directory info from. You can use previously defined variables here as well.")]
        public string DirectoryPath
        {
            // Goes through the hidden Expression, which forwards to the base, so both names stay
            // in step.
            get { return Expression; }
            set { Expression = value; }
        }

        /// <summary>
        /// The old property name — kept so legacy workflows can still be loaded.
        /// Hidden from the designer.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use DirectoryPath instead. Kept for loading legacy workflows.")]
        public new string Expression
        {
            get { return base.Expression; }
            set { base.Expression = value; }
        }

        /// <summary>
        /// Under the ShouldSerialize naming pattern, returning false tells serializers and
        /// designers that honour it to skip the old name, so the value is written only as
        /// DirectoryPath.
        /// </summary>
        public bool ShouldSerializeExpression()
        {
            return false;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public GetDirectoryInfoTask()
        {
            Name = @"Get Directory Info Task";
        }

        /// <summary>
        /// Performs a Wom Task Asynchronously
        /// </summary>
        /// <param name="context">The data context to use when performing the task</param>
        /// <returns>True if performed successfully</returns>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Get info from path
            var path = ResolveExpression<string>();
            // The constructor does not touch the disk, so a missing directory still yields an
            // object; a null path throws ArgumentNullException before any output is set.
            var dirInfo = new DirectoryInfo(path);
            // send it as the output
            SetOutput(context, dirInfo);

            return Task.FromResult(true);
        }

        /// <summary>
        /// Does task setup
        /// </summary>
        /// <returns>True if setup succeeded</returns>
        protected override Task<bool> DoSetupAsync()
        {
            // The task holds no resources between runs, so setup and tear-down only report
            // success.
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
