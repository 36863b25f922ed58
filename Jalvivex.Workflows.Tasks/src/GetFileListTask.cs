/*
 * Lists the files under a path and emits them in two forms, an array of path strings and an array
 * of FileInfo objects, one per declared output type. The path is taken from the resolved
 * expression, else the FullName of a DirectoryInfo input, else a string input. Pattern and
 * SearchOption go straight to Directory.GetFiles, and the defaults, a null pattern and
 * AllDirectories, return every file in the whole tree. A null or blank path throws rather than
 * emitting an empty list.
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
    /// A task that gets an enumeration of file info objects from a given path
    /// </summary>
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Folder.png")]
    [WorkflowTaskInputDefinition(typeof(DirectoryInfo), Description = "The directory info object", IsDefault = true, IsOptional = true)]
    [WorkflowTaskInputDefinition(typeof(string), Description = "The directory path", IsDefault = false, IsOptional = true)]
    [WorkflowTaskOutputDefinition(typeof(IEnumerable<string>), Description = "Emits a list of file paths", IsDefault = false)]
    [WorkflowTaskOutputDefinition(typeof(IEnumerable<FileInfo>), Description = "Emits a list of file infos", IsDefault = true)]
    [Description("Gets a list of files from a directory.")]
    public sealed class GetFileListTask : ExpressionWorkflowTaskBase
    {
        /// <summary>
        /// Null until set; DoAsync then searches with "*.*".
        /// </summary>
        private string _pattern;
        /// <summary>
        /// Recursive by default, so subfolders are searched unless the designer switches to
        /// TopDirectoryOnly.
        /// </summary>
        private SearchOption _searchOption = SearchOption.AllDirectories;

        /// <summary>
        /// The expression (path) to be used for input
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Directory Path")]
        [Description("The path to get files from")]
        public string DirectoryPath
        {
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
        /// Returning false keeps the legacy Expression name out of saved workflows for serializers
        /// using the ShouldSerialize pattern.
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
        public GetFileListTask()
        {
            Name = @"Get File List Task";
        }

        /// <summary>
        /// Performs a Wom Task Asynchronously
        /// </summary>
        /// <param name="context">The data context to use when performing the task</param>
        /// <returns>True if performed successfully</returns>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // A later source is used only when the earlier one is null; an empty string from the
            // expression stops the chain and then fails the check below.
            var path = ResolveExpression<string>()
                     ?? GetInput<DirectoryInfo>(context)?.FullName
                     ?? GetInput<string>(context);

            if (path != null && !string.IsNullOrWhiteSpace(path))
            {
                // For example, Pattern "*.txt" with TopDirectoryOnly on C:\data returns only the
                // .txt files directly in that folder, as paths such as C:\data\x.txt; GetFiles
                // throws DirectoryNotFoundException if the folder is missing. The FileInfo array
                // below is built once with ToArray, so a later step enumerating it does not
                // re-create the objects.
                var paths = Directory.GetFiles(path, Pattern ?? "*.*", SearchOption);
                
                // Send it as the output
                SetOutput(context, paths);
                // And file infos
                SetOutput(context, paths.Select(x => new FileInfo(x)).ToArray());
            }
            else
            {
                // Thrown for null, empty and whitespace paths alike, with the task's ToString at
                // the start of the message.
                throw new DirectoryNotFoundException($"[{this}] No path found to get files");
            }
            
            return Task.FromResult(true);
        }

        /// <summary>
        /// Does task setup
        /// </summary>
        /// <returns>True if setup succeeded</returns>
        protected override Task<bool> DoSetupAsync()
        {
            // Nothing is kept between runs, so both hooks just return success.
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
