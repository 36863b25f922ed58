/*
 * Lists the subdirectories under a path and emits them twice, as an array of path strings and as
 * an array of DirectoryInfo objects, one per declared output type. The path comes from the
 * resolved expression first, then a DirectoryInfo input, then a string input. Pattern and
 * SearchOption go straight to Directory.GetDirectories, and with the defaults, a null pattern and
 * AllDirectories, every subdirectory at any depth is returned. A null or blank path ends the run
 * with an exception rather than an empty output.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that gets an enumeration of directory info objects from a given path
    /// </summary>
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Folder.png")]
    [WorkflowTaskInputDefinition(typeof(DirectoryInfo), Description = "The directory path", IsDefault = true, IsOptional = true)]
    [WorkflowTaskInputDefinition(typeof(string), Description = "The directory path", IsDefault = false, IsOptional = true)]
    [WorkflowTaskOutputDefinition(typeof(IEnumerable<string>), Description = "Emits a list of paths", IsDefault = false)]
    [WorkflowTaskOutputDefinition(typeof(IEnumerable<DirectoryInfo>), Description = "Emits a list of directory infos", IsDefault = true)]
    [Description("Gets a list of sub directories from a directory.")]
    public sealed class GetDirectoryListTask : ExpressionWorkflowTaskBase
    {
        private string _pattern;
        /// <summary>
        /// Recursive by default, so an untouched task walks the whole tree below the path.
        /// </summary>
        private SearchOption _searchOption = SearchOption.AllDirectories;

        /// <summary>
        /// The expression (directory path) to be used for input
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Directory Path")]
        [Description("The path to get directories from")]
        public string DirectoryPath
        {
            // Reads and writes the base value through the hidden Expression property below.
            get { return Expression; }
            set { Expression = value; }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use DirectoryPath instead. Kept for loading legacy workflows.")]
        public new string Expression
        {
            get { return base.Expression; }
            set { base.Expression = value; }
        }

        /// <summary>
        /// Returning false keeps the old Expression name out of saved workflows for serializers
        /// that follow the ShouldSerialize pattern.
        /// </summary>
        public bool ShouldSerializeExpression()
        {
            return false;
        }

        /// <summary>
        /// The pattern to use (e.g. *.txt)
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Pattern")]
        [Description("The pattern to match files to get")]
        public string Pattern
        {
            get { return _pattern; }
            set { SetField(ref _pattern, value, nameof(Pattern)); }
        }

        /// <summary>
        /// The search option to use
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Search Option")]
        [Description("The search option to use.")]
        public SearchOption SearchOption
        {
            get { return _searchOption; }
            set { SetField(ref _searchOption, value, nameof(SearchOption)); }
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public GetDirectoryListTask()
        {
            Name = @"Get Directory List Task";
        }

        /// <summary>
        /// Performs a Wom Task Asynchronously
        /// </summary>
        /// <param name="context">The data context to use when performing the task</param>
        /// <returns>True if performed successfully</returns>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Only a null moves the chain on to the next source, so an expression resolving to an
            // empty string is kept and then rejected below instead of falling back to the inputs.
            var path = ResolveExpression<string>()
                     ?? GetInput<DirectoryInfo>(context)?.FullName
                     ?? GetInput<string>(context);

            if (path != null && !string.IsNullOrWhiteSpace(path))
            {
                // A null Pattern becomes "*.*"; for example, path C:\data with the default
                // AllDirectories returns C:\data\a and C:\data\a\b alike, and GetDirectories
                // throws if the path does not exist. ToArray below builds the DirectoryInfo
                // objects once rather than on each enumeration by a later step.
                var paths = Directory.GetDirectories(path, Pattern ?? "*.*", SearchOption);

                // Send it as the output
                SetOutput(context, paths);
                // And directories
                SetOutput(context, paths.Select(x => new DirectoryInfo(x)).ToArray());
            }
            else
            {
                // Thrown for null, empty and whitespace paths alike, with the task's ToString in
                // brackets at the start of the message.
                throw new DirectoryNotFoundException($"[{this}] No path found to get sub directories");
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Does task setup
        /// </summary>
        /// <returns>True if setup succeeded</returns>
        protected override Task<bool> DoSetupAsync()
        {
            // No state is kept between runs, so setup and tear-down just succeed.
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
