/*
 * Replaces every occurrence of OldValue in the input string with NewValue and emits the result as
 * the default output. NewValue is the task's expression and shares storage with the hidden legacy
 * Expression property; OldValue is a separate field. Both are resolved at run time, so either can
 * be a literal or an expression. Setup and tear down do nothing.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Constants;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that replaces a string with another string.
    /// </summary>
    [WorkflowTaskInputDefinition(typeof(string), Description = "The input string", IsRequired = true, IsDefault = true)]
    [WorkflowTaskOutputDefinition(typeof(string), Description = "Provides the string with replacements applied.", IsDefault = true)]
    [WorkflowTaskCategory("Core Extensions", "Transformation & Manipulation", AddToBasicCollection = true, IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Converter.png", ContentProperty = nameof(NewValue), AdditionalContentProperty = nameof(OldValue))]
    [Description("A task that replaces a string with another string.")]
    public sealed class StringReplaceTask : ExpressionWorkflowTaskBase
    {
        #region Public Properties
        /// <summary>
        /// The value that replaces occurrences of Old Value.
        /// Mapped to the base Expression property for serialization and expression evaluation.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("New Value")]
        [Description("The value that replaces occurrences of Old Value.")]
        public string NewValue
        {
            // Stored in base Expression, so ResolveExpression in DoAsync returns its evaluated
            // value.
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Gets or sets the expression - hidden from UI but kept for backward compatibility with legacy workflows.
        /// Existing workflows with "Expression": or "expression": in JSON will still map to this property.
        /// </summary>
        [System.Obsolete("Use NewValue instead. Kept for loading legacy workflows.")]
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
            // Returning false means the value is saved only under NewValue.
            return false;
        }

        /// <summary>
        /// The value to be replaced
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Old Value")]
        [Description("The value to be replaced")]
        public string OldValue { get => _oldValue; set => SetField(ref _oldValue, value, nameof(OldValue)); }
        #endregion


        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="StringReplaceTask" /> class.
        /// </summary>
        public StringReplaceTask()
        {
            Name = "String Replace Task";
        }
        #endregion

        /// <summary>
        /// Does the actual work.
        /// </summary>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Only the input provides the source text; a null input makes the Replace call below
            // throw.
            var input = GetInput<string>(context, null);

            // string.Replace is ordinal and case-sensitive and replaces all occurrences; for
            // example, input a-b-c with OldValue - and NewValue + gives a+b+c. A null OldValue
            // throws ArgumentNullException and an empty one throws ArgumentException, while a null
            // NewValue simply removes the matches.
            input = input.Replace(Resolve<string>(OldValue), ResolveExpression<string>());

            SetOutput(context, input);

            return Task.FromResult(true);
        }

        /// <summary>
        /// Does the setup.
        /// </summary>
        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Does the tear down.
        /// </summary>
        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }

        private string _oldValue;
    }
}
