/*
 * Finds running processes whose names match a wildcard mask and emits them as the default output.
 * The mask comes from the resolved expression, else a string input. WildCardToRegular turns it
 * into an anchored regular expression, and each process name is tested against it. Processes that
 * do not match are disposed at once, while matches are handed on undisposed for later steps to
 * use. A blank mask skips the filter and emits every process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that gets an active processes from environment 
    /// </summary>
    [WorkflowTaskCategory("Core Extensions", "Environment & Operating System", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Process.png")]
    [WorkflowTaskInputDefinition(typeof(string), Description = "Name of the process", IsDefault = true, IsOptional = true)]
    [WorkflowTaskOutputDefinition(typeof(IEnumerable<Process>), IsDefault = true)]
    [Description("Gets the processes that match the given name")]
    public sealed class GetProcessesTask : ExpressionWorkflowTaskBase
    {
        /// <summary>
        /// The expression to be used for input e.g. the name of the process to select
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Process Name")]
        [Description("The name of the process to select. Wildcards * and ? allowed")]
        public string ProcessName 
        {
            get { return Expression; }
            set { Expression = value; }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use ProcessName instead. Kept for loading legacy workflows.")]
        public new string Expression
        {
            get { return base.Expression; }
            set { base.Expression = value; }
        }

        public bool ShouldSerializeExpression()
        {
            return false;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public GetProcessesTask()
        {
            Name = @"Get Processes Task";
        }

        /// <summary>
        /// Returns a regular expression to match wildcards
        /// </summary>
        /// <param name="value">The value to change</param>
        /// <returns>The new string</returns>
        private static string WildCardToRegular(string value)
        {
            // Escaping first makes every other character literal, so a dot in the mask matches
            // only a dot.
            var wildcardSearch = Regex.Escape(value);
            // Escape turns ? into \? and * into \*, which become . and .*; the anchors force a
            // whole-name match, so "note*" becomes ^note.*$ and matches notepad but not mynotes.
            return "^" + wildcardSearch.Replace(@"\?", ".").Replace(@"\*", ".*") + "$";
        }

        /// <summary>
        /// Performs a Wom Task Asynchronously
        /// </summary>
        /// <param name="context">The data context to use when performing the task</param>
        /// <returns>True if performed successfully</returns>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Process mask?
            var processMask = ResolveExpression<string>() ?? GetInput<string>(context);
            // An empty or whitespace expression is not null, so it does not fall back to the input
            // and lands in the branch that emits all processes.
            if (!string.IsNullOrWhiteSpace(processMask))
            {
                // Pattern match on processes now
                var processes = Process.GetProcesses();
                var matches = new List<Process>();
                foreach (var process in processes)
                {
                    // The match is case-sensitive and runs against ProcessName, which has no .exe
                    // extension, so neither "notepad.exe" nor "Notepad" matches notepad.
                    if (Regex.IsMatch(process.ProcessName, WildCardToRegular(processMask)))
                        matches.Add(process);
                    else
                        process.Dispose();
                }
                // Set output
                SetOutput(context, matches);
            }
            else
            {
                // Send ALL processes then!
                SetOutput(context, Process.GetProcesses());
            }
            

            // Success is returned even when no process matched; an empty list is still emitted as
            // the output.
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
