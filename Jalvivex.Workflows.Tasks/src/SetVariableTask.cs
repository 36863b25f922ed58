/*
 * Evaluates the task's Value expression and publishes the result as the default output, so later
 * tasks can read it under the configured output variable name. Value and the hidden Expression
 * property read and write the same base Expression storage. Legacy JSON keyed Expression therefore
 * still loads, while saving writes the value under Value only. Setup and tear down have nothing to
 * prepare.
 */
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Constants;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that sets a variable to the value of the Expression
    /// </summary>
    [WorkflowTaskOutputDefinition(typeof(object), Description = "Emits the object or value that is defined by the Expression output", IsDefault = true)]
    [WorkflowTaskCategory("Core", "Logical", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Formula.png")]
    [Description("A task that sets a variable to the value of the Expression")]
    public sealed class SetVariableTask : ExpressionWorkflowTaskBase
    {
        #region Public Properties
        /// <summary>
        /// The value or expression to evaluate and store in the variable.
        /// Mapped to the base Expression property for serialization and expression evaluation.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Value")]
        [Description("The value or expression to evaluate and store in the output variable.")]
        public string Value
        {
            // Value has no field of its own; it forwards to base Expression, which is what
            // ResolveExpression evaluates in DoAsync.
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Gets or sets the expression - hidden from UI but kept for backward compatibility with legacy workflows.
        /// Existing workflows with "Expression": or "expression": in JSON will still map to this property.
        /// </summary>
        [System.Obsolete("Use Value instead. Kept for loading legacy workflows.")]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new string Expression
        {
            // Shares its storage with Value, so setting either one overwrites the other.
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Prevents the Expression property from being serialized when set to the default value.
        /// This ensures clean serialization while maintaining backward compatibility.
        /// </summary>
        public bool ShouldSerializeExpression()
        {
            // Json.NET calls ShouldSerialize methods named after a property; returning false keeps
            // Expression out of saved JSON, so the value is written once, under Value, while it
            // can still be read on load.
            return false;
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SetVariableTask" /> class.
        /// </summary>
        public SetVariableTask()
        {
            Name = "Set Variable Task";
        }

        #region Overrides of WorkflowTaskBase

        /// <summary>
        /// Does the setup.
        /// </summary>
        /// <returns></returns>
        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Does the actual work.
        /// </summary>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // No result type is requested here, so the resolved object, null included, is stored
            // as the output exactly as it comes back.
            var result = ResolveExpression();

            SetOutput(context, result);

            // Logs the evaluated result, whereas ToString shows the raw Value text.
            Logger.LogDebug("Variable {OutputVariable} - Set to {Result}", CustomOutputVariableName, result);

            return Task.FromResult(true);
        }

        /// <summary>
        /// Does the tear down.
        /// </summary>
        /// <returns></returns>
        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }

        #endregion

    #region Overrides of Object

        /// <summary>
        /// Returns the fully qualified type name of this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String" /> containing a fully qualified type name.
        /// </returns>
        public override string ToString()
        {
            // Uses the unevaluated Value text, so the string shows the expression as written
            // rather than its result.
            return $"Variable {CustomOutputVariableName} <{Status}> - Set to '{Value}'";
        }

        #endregion
    }
}
