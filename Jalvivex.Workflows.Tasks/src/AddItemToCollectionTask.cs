/*
 * Evaluates a configured expression and appends its result to the list that arrives as this task's
 * input, then passes that same list on as the output. The Item property and the hidden legacy
 * Expression property both read and write the one expression held by the base class, so either
 * name loads the same setting. Setup and tear-down do no work.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A workflow-task that adds an item to the collection (IList)
    /// </summary>
    [WorkflowTaskCategory("Core", "Basic"), Description("A task that adds an item to a collection")]
    [WorkflowTaskInputDefinition(typeof(IList), Description = "Expects an IList<> collection.", IsDefault = true, IsRequired = true)]
    [WorkflowTaskOutputDefinition(typeof(IList), Description = "Emits an IList<> collection.", IsDefault = true)]
    public sealed class AddItemToCollectionTask : ExpressionWorkflowTaskBase
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the Item
        /// </summary>
        [Category("0 - Task Specific"), DisplayName("Item"), Description("The item or expression to evaluate and add to the collection.")]
        public string Item
        {
            // Item has no storage of its own; it reads and writes the base expression, so setting
            // Item or the legacy Expression overwrites the other.
            get { return base.Expression; }
            set { base.Expression = value; }
        }

        /// <summary>
        /// Gets or sets the expression to evaluate. Legacy property, use Item instead
        /// </summary>
        [Browsable(false), Obsolete("Use Item instead. Kept for loading legacy workflows.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new string Expression
        { get { return base.Expression; } set { base.Expression = value; } }

        /// <summary>
        /// To deserialize legacy properties
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializeExpression()
        {
            // Newtonsoft.Json calls a ShouldSerialize method named after a property to decide
            // whether to write it, so Expression is left out of saved output while an older saved
            // workflow that still contains Expression still fills the shared value on load.
            return false;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="AddItemToCollectionTask"/> class.
        /// </summary>
        public AddItemToCollectionTask()
        {
            Name = "Add Item To Collection Task";
        }
        #endregion

        #region AddItemToCollectionTask methods

        /// <summary>
        /// Implement the method here for performing the operation.
        /// The method is spawned under a new task and cancellation is supported if the method utilizes the CancellationToken property.
        /// </summary>
        /// <param name="context">The workflow context data.</param>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            IList inputAsIList = GetInput<IList>(context);
            Object output = ResolveExpression<Object>(true);

            // The item goes into the incoming list itself, not a copy, so anything else holding
            // that list sees the new entry; a fixed-size or read-only IList such as an array
            // throws NotSupportedException here.
            inputAsIList.Add(output);

            SetOutput(context, inputAsIList);

            // Completes synchronously with true once the add has succeeded.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Setup any resources needed for this task.
        /// </summary>
        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Tear-down any resources created for this task.
        /// </summary>
        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }

        #endregion
    }
}
