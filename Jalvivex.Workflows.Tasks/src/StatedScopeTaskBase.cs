/*
 * Base for scope tasks whose decision to run a branch must persist between workflow executions;
 * that state is kept in a lock file on disk. StateValue is the evaluated expression and shares
 * storage with the hidden legacy Expression property. PersistenceIdentifier and DropPath decide
 * where the file lives. Subclasses call GetPersistenceStateFile for the path, which creates the
 * directory if needed, and CancelScopeBranch when the branch should be skipped.
 */
using System;
using System.ComponentModel;
using System.IO;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Constants;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A scope task that executes its children tasks within a transaction scope. Persistence is handled via lock files in the file system.
    /// </summary>
    /// <seealso cref="Jalvivex.Workflows.Tasks.TransactionScopeTaskBase" />
    [WorkflowTaskCategory("Core", "Logical", AdditionalContentProperty = nameof(PersistenceIdentifier))]
    [Description("A scope task that executes its children tasks within a transaction scope. Persistence is handled via lock files.")]
    public abstract class StatedScopeTaskBase : TransactionScopeTaskBase
    {
        /// <summary>
        /// Gets or sets the expression - hidden from UI but kept for backward compatibility with legacy workflows.
        /// Existing workflows with "Expression": or "expression": in JSON will still map to this property.
        /// </summary>
        [System.Obsolete("Use StateValue instead. Kept for loading legacy workflows.")]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new string Expression
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Prevents the Expression property from being serialized when set to the default value.
        /// This ensures clean serialization while maintaining backward compatibility.
        /// </summary>
        public bool ShouldSerializeExpression()
        {
            // Returning false means saved JSON carries the value under StateValue only.
            return false;
        }

        /// <summary>
        /// This value is used as the source to distinguish one state from another
        /// </summary>
        /// <value>
        /// The state value.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("State Value")]
        [Description("This value is used as the source to distinguish one state from another")]
        public string StateValue
        {
            // Stored in base Expression, so subclasses evaluate it through ResolveExpression.
            get => base.Expression;
            set => base.Expression = value;
        }
        /// <summary>
        /// Gets or sets the persistence identifier.
        /// Stabilizing the identifier is crucial to achieve persistence between workflow executions.
        /// Most of the time, you want to combine some key aspect of the underlying resource with a GUID.
        /// </summary>
        /// <value>
        /// The persistence identifier.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Persistence Identifier")]
        [Description("The identifier to distinguish the persistence file from existing ones")]
        public string PersistenceIdentifier { get => _persistenceIdentifier; set => SetField(ref _persistenceIdentifier, value, nameof(PersistenceIdentifier)); }

        /// <summary>
        /// Gets or sets the path where the persistence file should be stored.
        /// <example>C:\Temp\State</example>            
        /// </summary>
        /// <value>
        /// The drop path.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Drop Path")]
        [Description("The path where the persistence file will be stored")]
        public string DropPath { get => _dropPath; set => SetField(ref _dropPath, value, nameof(DropPath)); }

        /// <summary>
        /// Gets the persistence state file.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        protected string GetPersistenceStateFile(IWorkflowDataContext context)
        {
            // Falls back to the task's Identifier when the persistence identifier resolves to
            // null.
            var guid = Resolve<string>(PersistenceIdentifier) ?? $"{Identifier}";

            // Quotes, spaces, colons, hyphens and slashes are stripped from name and identifier.
            // For example, Name Time Throttled Scope with identifier ab-12 gives
            // TimeThrottledScope_ab12.lock. Two tasks that differ only in those characters map to
            // the same file.
            var fileName =
                $"{Name}_{guid}"
                    .Replace("\"", "")
                    .Replace(" ", "")
                    .Replace(":", "")
                    .Replace("-", "")
                    .Replace("/", "")
                    .Replace(@"\", "") + ".lock";

            // Without a DropPath, files go under .states and then the workflow id in the current
            // directory, so a different working directory sees a different set of files.
            var dropPath = Resolve<string>(DropPath) ?? Path.Combine(Environment.CurrentDirectory, ".states", GetWorkflowId(context).ToString());

            // CreateDirectory also creates missing parent folders, so a nested DropPath works on
            // first use.
            if(!Directory.Exists(dropPath)) Directory.CreateDirectory(dropPath);

            return Path.Combine(dropPath, fileName);
        }

        /// <summary>
        /// Cancels the scoped branch.
        /// </summary>
        protected void CancelScopeBranch()
        {
            // The scoped branch is taken to be the first child, so Children must not be empty or
            // the indexer throws.
            var scopedTask = Children[0];

            // The branch itself is marked cancelled first, and then its descendants are cancelled
            // as well.
            scopedTask.MarkAsCancelled();
            this.CancelChildrenOf(scopedTask);
        }

        /// <summary>
        /// Each new instance gets a fresh quoted GUID. A loaded workflow keeps its stored value,
        /// because deserialization assigns the property after the constructor has run.
        /// </summary>
        private string _persistenceIdentifier = $"\"{Guid.NewGuid().ToString()}\"";
        private string _dropPath;
    }
}
