/*
 * Emits the current local date and time twice: once as a DateTimeOffset and once as a string in a
 * format taken from the expression or the string input. Format and the hidden Expression share the
 * base Expression, and ShouldSerializeExpression keeps the legacy name out of saved workflows.
 */
using System;
using System.ComponentModel;
using System.Dynamic;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions", "Data")]
    [WorkflowTaskInputDefinition(typeof(string),
        Description = "The datetime format.",
        IsDefault = true,
        IsOptional = true)]
    [WorkflowTaskOutputDefinition(typeof(DateTimeOffset),
        Description = "Emits the current datetime.")]
    [WorkflowTaskOutputDefinition(typeof(string),
        Description = "Emit the datetime representation as string.",
        IsDefault = true)]
    [Description("A task that gets the current date time.")]
    public sealed class GetDateTimeTask : ExpressionWorkflowTaskBase
    {
        /// <summary>
        ///     Gets or sets the format.
        /// </summary>
        /// <value>
        ///     The format.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Date Time Format")]
        [Description("The format to use for the date time. You can use previously defined variables here as well.")]
        public string Format
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Hides the base Expression from designers so only Format shows, while legacy workflows
        /// that set Expression still fill the same value.
        /// </summary>
        [System.Obsolete("Use Format instead. Kept for loading legacy workflows.")]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public new string Expression
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Returning false tells serializers that follow the ShouldSerialize&lt;Property&gt;
        /// convention to omit Expression.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA1822:Mark members as static", Justification = "Required for serializer to omit legacy Expression property.")]
        public bool ShouldSerializeExpression() => false;

        /// <inheritdoc />
        public GetDateTimeTask()
        {
            Name = "Get Date Time Task";
        }

        /// <inheritdoc />
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // The string input is only used when the resolved expression is null.
            var format = ResolveExpression<string>() ?? GetInput<string>(context);

            // The two SetOutput calls differ by type, and each reads DateTimeOffset.Now
            // separately, so the string can be a moment later than the DateTimeOffset output.
            SetOutput(context, DateTimeOffset.Now);
            // A blank format uses ToString() with the current culture's default pattern; otherwise
            // the text is a standard or custom format, e.g. "yyyy-MM-dd" gives year, month and day
            // joined by hyphens, and an invalid format makes ToString throw FormatException.
            SetOutput(context, string.IsNullOrWhiteSpace(format) ? DateTimeOffset.Now.ToString() : DateTimeOffset.Now.ToString(format));

            return Task.FromResult(true);
        }

        /// <inheritdoc />
        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        /// <inheritdoc />
        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }
    }
}
