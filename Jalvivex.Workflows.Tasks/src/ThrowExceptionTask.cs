/*
 * Raises a user error by always throwing a UserTaskException. Its message comes from the Message
 * expression or, if that resolves to null, from the default input. Message shares storage with the
 * hidden legacy Expression property. DoAsync never returns a result, and setup and tear down have
 * nothing to do.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Constants;
using Jalvivex.Workflows.Contracts.Exceptions;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that throws an exception
    /// </summary>
    [WorkflowTaskCategory("Core", "Logical")]
    [WorkflowTaskInputDefinition(typeof(object), Description = "A text used as the exception message.", IsDefault = true)]
    [Description("A task that throws an exception")]
    public sealed class ThrowExceptionTask : ExpressionWorkflowTaskBase
    {
        #region Public Properties
        /// <summary>
        /// The exception message to throw.
        /// Mapped to the base Expression property for serialization and expression evaluation.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Message")]
        [Description("The exception message to throw.")]
        public string Message
        {
            // Resolved in DoAsync and used as the exception message.
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Gets or sets the expression - hidden from UI but kept for backward compatibility with legacy workflows.
        /// Existing workflows with "Expression": or "expression": in JSON will still map to this property.
        /// </summary>
        [System.Obsolete("Use Message instead. Kept for loading legacy workflows.")]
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
            // Returning false means only Message is written to JSON.
            return false;
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ThrowExceptionTask" /> class.
        /// </summary>
        public ThrowExceptionTask()
        {
            // Set some default properties
            Name = "Throw Exception Task";
        }

        /// <summary>
        /// Does the actual work.
        /// </summary>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // The exception carries this task and its workflow, so handlers can tell where it came
            // from. Because the method is not async, it throws directly to the caller instead of
            // returning a faulted Task.
            throw new UserTaskException(ResolveExpression<string>() ?? GetInput<string>(context, null))
            {
                Task = this,
                Workflow = GetWorkflow(context)
            };
        }

        /// <summary>
        /// Does the set up work.
        /// </summary>
        /// <returns></returns>
        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Does the tear down work.
        /// </summary>
        /// <returns></returns>
        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }
    }
}
