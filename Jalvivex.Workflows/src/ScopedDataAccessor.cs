/*
 * Wraps a workflow data context and a set of scope flags so that tasks can read their inputs and
 * write their outputs across the local context, the parent context stored under "_parent" and the
 * global context stored under "_global". Reads go through GetInputScope. A configured custom input
 * variable wins over a named entry, and "__LASTOUTPUT" serves as the fallback. Each write goes to
 * exactly one of the parent, global or local context. Only the local branch records the value
 * under its runtime type name, the given name and "__LASTOUTPUT". Error state is stored as
 * ordinary outputs.
 */
using System;
using Jalvivex.Workflows.Contracts;

namespace Jalvivex.Workflows
{
    /// <summary>
    /// Provides a simple interface for accessing workflow data.
    /// </summary>
    public sealed class ScopedDataAccessor
    {
        private readonly IWorkflowDataContext _context;
        private readonly IVariableScopeSettings _scope;

        public ScopedDataAccessor(IWorkflowDataContext context, IVariableScopeSettings scope)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        }

        public IWorkflowDataContext Context => _context;

        public IVariableScopeSettings Scope => _scope;

        public T GetInputByTypeOnly<T>()
        {
            // The name is always passed, so the custom input variable is bypassed and the key is
            // the type's full name, e.g. "System.String" for T = string.
            return GetInput<T>(typeof(T).ToString());
        }

        public T GetInput<T>(string name = null)
        {
            // With a custom input name configured, a null name stays null, and GetInput then
            // returns the custom input variable. Without one, a null name becomes T's type name,
            // so a named lookup happens.
            if (string.IsNullOrWhiteSpace(_scope.CustomInputVariableName))
            {
                name = name ?? typeof(T).ToString();
            }

            var input = GetInput(name);

            if (input is T typedResult)
                return typedResult;

            // if input is null - try to get it from the last output
            if (input == null)
            {
                // The fallback runs only when nothing was found. A stored value of the wrong type
                // yields default instead.
                var lastOutput = GetPreviousTaskOutput();
                if (lastOutput is T lastTypedOutput)
                    return lastTypedOutput;
            }

            return default;
        }

        public object GetInput(string name = null)
        {
            // This is true only when neither a name nor a custom input name is set. The custom
            // lookup then returns null, so the call returns "__LASTOUTPUT".
            var useLastOutput = string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(_scope.CustomInputVariableName);
            return GetInputInternally(name, useLastOutput, useLastOutput);
        }

        public object GetInputInternally(string name = null, bool useLastOutput = true, bool preferCustomInput = true)
        {
            var input = GetAutoScopedInputInternally(name, preferCustomInput);

            if (input == null && useLastOutput)
            {
                return GetPreviousTaskOutput();
            }

            return input;
        }

        private object GetAutoScopedInputInternally(string name, bool preferCustomInput)
        {
            // When preferCustomInput is true, name is ignored entirely.
            if (preferCustomInput || string.IsNullOrWhiteSpace(name))
            {
                return GetCustomInputVariable();
            }

            return GetInputScope().TryGet(name);
        }

        public T GetPreviousTaskOutput<T>()
        {
            // A direct cast, so a value of another type throws InvalidCastException, and null
            // throws when T is a value type.
            return (T)GetPreviousTaskOutput();
        }

        public object GetPreviousTaskOutput()
        {
            // This is read from the input scope. SetOutput writes "__LASTOUTPUT" through
            // GetVariableScope, and the two resolve to the same context only when their scope
            // flags agree.
            return GetInputScope().TryGet("__LASTOUTPUT");
        }

        public void SetOutput<T>(T value, bool setCustomVariable = true)
        {
            // The key comes from the static type T. Passing a string as object gives
            // "System.Object" here, but "System.String" through the non-generic overload.
            SetOutput(typeof(T).ToString(), value, setCustomVariable);
        }

        public void SetOutput(object value, bool setCustomVariable = true)
        {
            // A null value gives a null name, so no scope entry is written and only the custom
            // output variable is set.
            SetOutput(GetTypedName(value), value, setCustomVariable);
        }

        public void SetOutput(string name, object value, bool useCustomVariableName = true)
        {
            // An empty name skips all scope writes, but the custom output variable below is still
            // set.
            if (!string.IsNullOrWhiteSpace(name))
            {
                var parentVariableSpace = GetParentVariableSpace();

                // Parent wins over global when both flags are set. A missing parent falls through
                // to the global flag, or else to the local branch.
                if (_scope.UseParentScopeForOutput && parentVariableSpace != null)
                {
                    // set the value only in parent scope
                    parentVariableSpace[name] = value;
                }
                else if (_scope.UseGlobalScopeForOutput)
                {
                    // set the value only in global scope
                    var globalVariableSpace = GetGlobalVariableSpace();
                    globalVariableSpace[name] = value;
                }
                else
                {
                    var scope = GetVariableScope();

                    scope[GetTypedName(value)] = value;
                    scope[name] = value;
                    scope["__LASTOUTPUT"] = value;
                }
            }

            // This runs after whichever branch was taken, and also when name was empty.
            if (useCustomVariableName)
            {
                SetCustomOutputVariable(value);
            }
        }

        public void SetCustomInputVariable(object value)
        {
            // No custom input name is configured, so the call does nothing.
            if (string.IsNullOrWhiteSpace(_scope.CustomInputVariableName))
            {
                return;
            }

            var scope = GetInputScope();
            scope[_scope.CustomInputVariableName] = value;
        }

        public void SetCustomOutputVariable(object value)
        {
            if (string.IsNullOrWhiteSpace(_scope.CustomOutputVariableName))
            {
                return;
            }

            var scope = GetOutputScope();
            scope[_scope.CustomOutputVariableName] = value;
        }

        public object GetCustomOutputVariable()
        {
            // Returns null when no custom output name is configured, without touching any scope.
            return string.IsNullOrWhiteSpace(_scope.CustomOutputVariableName) ? null : GetOutputScope().TryGet(_scope.CustomOutputVariableName);
        }

        public object GetCustomInputVariable()
        {
            return string.IsNullOrWhiteSpace(_scope.CustomInputVariableName) ? null : GetInputScope().TryGet(_scope.CustomInputVariableName);
        }

        public void SetErrorState(Exception e, string taskName)
        {
            // Three outputs are written: the flag, the exception keyed "EX_" plus taskName, and
            // the exception keyed "System.Exception". Each also sets the custom output variable,
            // so that variable ends up holding the exception.
            SetOutput("__ERROROCCURED", (object)true);
            SetOutput($"EX_{taskName}", e);

            SetOutput<Exception>(e);
        }

        public void ClearErrorFlag()
        {
            // Stores false rather than removing the key, so IsErrorFlagged reads it as not
            // flagged.
            GetVariableScope()["__ERROROCCURED"] = false;
        }

        public IWorkflowDataContext GetVariableScope()
        {
            // Uses UseParentVariable and UseGlobalVariable, flags separate from the input and
            // output ones.
            return ResolveScope(_scope.UseParentVariable, _scope.UseGlobalVariable);
        }

        public IWorkflowDataContext GetInputScope()
        {
            return ResolveScope(_scope.UseParentScopeForInput, _scope.UseGlobalScopeForInput);
        }

        public IWorkflowDataContext GetOutputScope()
        {
            return ResolveScope(_scope.UseParentScopeForOutput, _scope.UseGlobalScopeForOutput);
        }

        public IWorkflowDataContext GetParentVariableSpace()
        {
            return _context.TryGet<IWorkflowDataContext>("_parent");
        }

        public IWorkflowDataContext GetGlobalVariableSpace()
        {
            // With no "_global" entry, the context counts as its own global space.
            return _context.TryGet<IWorkflowDataContext>("_global") ?? _context;
        }

        /// <summary>
        /// Order is parent if requested and present, then global if requested, else the local
        /// context. For example, preferParent with no "_parent" and preferGlobal false yields
        /// _context.
        /// </summary>
        private IWorkflowDataContext ResolveScope(bool preferParent, bool preferGlobal)
        {
            if (preferParent)
            {
                var parent = GetParentVariableSpace();
                if (parent != null)
                    return parent;
            }

            if (preferGlobal)
            {
                return GetGlobalVariableSpace();
            }

            return _context;
        }

        private static string GetTypedName(object value)
        {
            // Type.ToString gives the full name, e.g.
            // "System.Collections.Generic.List`1[System.Int32]". Null yields null.
            return value?.GetType().ToString();
        }
    }
}
