/*
 * Splits a string into an array on a list of delimiter strings, optionally adding the platform
 * newline, and emits the parts as the default output. The source text is the task's Text
 * expression, which shares storage with the hidden legacy Expression property; the default input
 * is the fallback. Empty parts are dropped, so the output holds only non-empty pieces.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Constants;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that splits a string by a delimiter.
    /// </summary>
    [WorkflowTaskInputDefinition(typeof(string), Description = "The string to split.", IsDefault = true)]
    [WorkflowTaskOutputDefinition(typeof(string[]), Description = "Provides an array of strings split by the specified delimiter.", IsDefault = true)]
    [WorkflowTaskCategory("Core Extensions", "Transformation & Manipulation", AddToBasicCollection = true, AdditionalContentProperty = nameof(Delimiters))]
    [Description("A task that splits a string by a delimiter.")]
    public sealed class StringSplitTask : ExpressionWorkflowTaskBase
    {
        #region Public Properties
        /// <summary>
        /// The text to split.
        /// Mapped to the base Expression property for serialization and expression evaluation.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Text")]
        [Description("The text to split")]
        public string Text
        {
            // Text is the expression DoAsync resolves first, before looking at the input.
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Gets or sets the expression - hidden from UI but kept for backward compatibility with legacy workflows.
        /// Existing workflows with "Expression": or "expression": in JSON will still map to this property.
        /// </summary>
        [System.Obsolete("Use Text instead. Kept for loading legacy workflows.")]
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
            // Returning false means Text alone carries the value in saved JSON.
            return false;
        }

        /// <summary>
        /// The delimiter to split the string by.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Delimiters")]
        [Description("The delimiters to split the text.")]
        public List<string>? Delimiters { get => _delimiters; set => SetField(ref _delimiters, value, nameof(Delimiters)); }

        /// <summary>
        /// If true, the results will include an element for each newline in the input string.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Include Newline Delimiter")]
        [Description("Include the newline delimiter in the split.")]
        public bool IncludeNewlineDelimiter { get => _includeNewlineDelimiter; set => SetField(ref _includeNewlineDelimiter, value, nameof(IncludeNewlineDelimiter)); }
        #endregion


        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="StringSplitTask" /> class.
        /// </summary>
        public StringSplitTask()
        {
            Name = "String Split Task";
        }
        #endregion

        /// <summary>
        /// Does the actual work.
        /// </summary>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // A configured Text wins, and the input is read only when Text resolves to null. If
            // both are null, the Split call throws.
            var input = ResolveExpression<string>() ?? GetInput<string>(context, null);

            // A null list counts as no delimiters.
            var delimiters = Delimiters ?? Enumerable.Empty<string>();

            // For example, a,,b with delimiter comma gives a and b, because empty entries are
            // removed. Environment.NewLine is \r\n on Windows and \n elsewhere, so text using the
            // other convention is not split into lines. With no delimiters at all, string.Split on
            // a string array treats white-space characters as separators.
            var result = input.Split(IncludeNewlineDelimiter ? delimiters.Concat(new [] {Environment.NewLine}).ToArray() : delimiters.ToArray(), StringSplitOptions.RemoveEmptyEntries);

            SetOutput(context, result);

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

        private List<string>? _delimiters;
        private bool _includeNewlineDelimiter;
    }
}
