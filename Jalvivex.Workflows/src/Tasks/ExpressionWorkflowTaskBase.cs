/*
 * Base for tasks whose work is one configurable expression string. The two properties hold the
 * expression text and a scope switch. The four helpers hand both to the inherited Resolve
 * overloads, so subclasses get the value typed or as object, with or without an explicit data
 * context.
 */
using System.ComponentModel;
using Jalvivex.Workflows.Contracts;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// Provides a base class for workflow tasks that evaluate expressions.
    /// </summary>
    [Description("A task that evaluates a expression")]
    public abstract class ExpressionWorkflowTaskBase : WorkflowTaskBase
    {
        private bool _executeExpressionOnLocalScope;
        private string _expression;

        [Category("0 - Task Specific")]
        [DisplayName("Expression")]
        [Description(@"The expression to evaluate. You can use previously defined variables here as well. 
Global variables can be referenced using the _global prefix and parent-scoped variables using _parent. 
For example: _global_myVariable or _parent_myVariable.")]
        public virtual string Expression
        {
            get => _expression;
            set { SetField(ref _expression, value); }
        }

        [Category("2 - Data")]
        [DisplayName("Execute Expression On Local Scope")]
        [Description("Forces the execution of the expression on the local scope.")]
        public virtual bool ExecuteExpressionOnLocalScope
        {
            get => _executeExpressionOnLocalScope;
            set { SetField(ref _executeExpressionOnLocalScope, value); }
        }

        /// <summary>
        /// Passes the negated switch, so with ExecuteExpressionOnLocalScope left at its default
        /// false, Resolve receives true; isVerbatimString is forwarded unchanged.
        /// </summary>
        protected T ResolveExpression<T>(bool isVerbatimString = true) =>
            Resolve<T>(Expression, !ExecuteExpressionOnLocalScope, isVerbatimString);
        
        protected object ResolveExpression(bool isVerbatimString = true) =>
            Resolve(Expression, !ExecuteExpressionOnLocalScope, isVerbatimString);
        
        /// <summary>
        /// Same as ResolveExpression, but resolves against the supplied data context, which the two
        /// context-free helpers do not pass.
        /// </summary>
        protected T GetExpressionValue<T>(IWorkflowDataContext context, bool isVerbatimString = true) =>
            Resolve<T>(Expression, context, !ExecuteExpressionOnLocalScope, isVerbatimString);
        
        protected object GetExpressionValue(IWorkflowDataContext context, bool isVerbatimString = true) =>
            Resolve(Expression, context, !ExecuteExpressionOnLocalScope, isVerbatimString);
    }
}
