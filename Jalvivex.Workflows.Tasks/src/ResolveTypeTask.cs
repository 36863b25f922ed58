/*
 * Turns a type name into a runtime Type and emits it for later steps. The abstract base owns the
 * name setting and two lookup routes. Its own DoAsync reads a string and tries Type.GetType first,
 * then each loaded assembly by full name, then any type whose short name matches ignoring case.
 * The ResolveType helper also accepts a ready Type object from the expression. The concrete
 * ResolveTypeTask replaces DoAsync with a call to that helper, so that task follows the helper
 * route.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Base;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that resolves a type from the provided typename
    /// </summary>
    [WorkflowTaskCategory("Core Extensions", "Runtime")]
    [WorkflowTaskOutputDefinition(typeof(Type), Description = "Emits the resolved type", IsDefault = true)]
    [Description("A task that resolves a type from the provided typename")]
    public abstract class ResolveTypeTaskBase : ExpressionWorkflowTaskBase
    {
        /// <inheritdoc cref="ResolveTypeTaskBase"/>
        [Category("0 - Task Specific")]
        [DisplayName("Type Name Or Type")]
        [Description("The type name to resolve. You can also provide a Type object")]
        public string TypeName
        {
            // TypeName is stored in the inherited Expression, which both lookup routes read
            // through ResolveExpression.
            get => Expression;
            set => Expression = value;
        }

        /// <summary>
        /// Legacy alias for TypeName. Serialized under the old name so older workflows still load; hidden from the designer.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use TypeName instead. Kept for loading legacy workflows.")]
        public new string Expression
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// We never want to (de)serialize the base class's old Expression property.
        /// For TypeName is used instead.
        /// </summary>
        public bool ShouldSerializeExpression() => false;

        #region Constructors

        /// <inheritdoc />
        protected ResolveTypeTaskBase() : base() => Name = "Resolve Type Task";

        #endregion Constructors

        #region Methods

        /// <inheritdoc/>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // The expression wins over the input; the input string is used only when the
            // expression resolves to null.
            var qualifiedName =
                ResolveExpression<string>(true) ??
                GetInput<string>(context);

            // Empty or whitespace names stop here with false and an error log, before any
            // reflection work starts.
            if (string.IsNullOrWhiteSpace(qualifiedName))
            {
                Logger.LogError("Task {Task} - No type name found to resolve", this);
                return Task.FromResult(false);
            }

            // Type.GetType finds assembly-qualified names, and namespace-qualified names in the
            // calling assembly or the core library; it returns null rather than throwing when
            // nothing matches.
            var type = Type.GetType(qualifiedName);
            if (type != null)
            {
                SetOutput(context, type);
                Logger.LogDebug("Task {Task} - Type resolved: {ResolvedType}", this, type);
                return Task.FromResult(true);
            }

            // Let's see if we can find the type by name
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            // Assemblies are visited in the order the app domain returns them, and the first hit
            // ends the search, so a name present in two assemblies yields whichever assembly comes
            // first.
            foreach (var assembly in assemblies)
            {
                type = assembly.GetType(qualifiedName);
                if (type != null)
                {
                    SetOutput(context, type);
                    return Task.FromResult(true);
                }

                // Let's see if we can find the type by name
                var types = assembly.GetTypes();
                foreach (var tpe in types)
                {
                    // The short-name pass ignores namespace and case, so "stringbuilder" matches
                    // System.Text.StringBuilder when its assembly is loaded; the first such type
                    // wins.
                    if (String.Equals(tpe.Name, qualifiedName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        SetOutput(context, tpe);
                        return Task.FromResult(true);
                    }
                }
            }

            Logger.LogError("Task {Task} - No type name found to resolve (intense search)", this);
            return Task.FromResult(false);
        }

        /// <summary>
        /// Helper to resolve the type from the expression.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>The resolved type or null if not found.</returns>
        protected Type? ResolveType(IWorkflowDataContext context)
        {
            // Resolving as object lets the expression yield either a ready Type or a name string;
            // any other kind of value falls through to null.
            var fromExpression = ResolveExpression<object>(true);

            if (fromExpression == null)
            {
                return null;
            }
            if (fromExpression is Type type)
            {
                return type;
            }
            if (fromExpression is string typeName)
            {
                if (String.IsNullOrWhiteSpace(typeName))
                {
                    return null;
                }
                var resolvedType = Type.GetType(typeName);
                if (resolvedType != null)
                {
                    return resolvedType;
                }
                // Let's see if we can find the type by name
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                // This route skips assembly.GetType and compares only short names,
                // case-insensitively, so a namespace-qualified name that Type.GetType did not find
                // does not match here.
                foreach (var assembly in assemblies)
                {
                    var types = assembly.GetTypes();
                    foreach (var tpe in types)
                    {
                        if (String.Equals(tpe.Name, typeName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            return tpe;
                        }
                    }
                }
            }

            // Null covers a null expression, a blank name, a name with no match, and any value
            // that is neither a Type nor a string.
            return null;
        }

        /// <inheritdoc/>
        protected override Task<bool> DoSetupAsync() => Task.FromResult(true);

        /// <inheritdoc/>
        protected override Task<bool> DoTearDownAsync() => Task.FromResult(true);

        #endregion Methods
    }

    /// <summary>
    /// A task that resolves a type from the provided typename
    /// </summary>
    public class ResolveTypeTask : ResolveTypeTaskBase
    {
        /// <inheritdoc />
        public ResolveTypeTask() : base() => Name = "Resolve Type Task";

        /// <inheritdoc/>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Only the expression is consulted here; unlike the base DoAsync, no input string is
            // read.
            var type = ResolveType(context);

            if (type != null)
            {
                SetOutput(context, type);
                Logger.LogDebug("Task {Task} - Type resolved: {ResolvedType}", this, type);
                return Task.FromResult(true);
            }

            Logger.LogError("Task {Task} - No type name found to resolve (intense search)", this);
            return Task.FromResult(false);
        }

        /// <inheritdoc/>
        protected override Task<bool> DoSetupAsync() => Task.FromResult(true);

        /// <inheritdoc/>
        protected override Task<bool> DoTearDownAsync() => Task.FromResult(true);
    }
}
