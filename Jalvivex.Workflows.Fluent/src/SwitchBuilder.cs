using System;
using System.Collections.Generic;

namespace Jalvivex.Workflows.Fluent
{
    /// <summary>
    /// Collects the case arms of a multi-way <see cref="FluentWorkflowTaskBuilder.Switch"/>:
    /// each a condition expression and the body to execute when it matches, plus an optional default body.
    /// </summary>
    public class SwitchBuilder
    {
        /// <summary>
        /// Cases keep insertion order, which sets the evaluation order. Duplicate expressions are
        /// kept as separate arms.
        /// </summary>
        private readonly List<(string expression, Action<FluentWorkflowTaskBuilder> configure)> _cases
            = new List<(string, Action<FluentWorkflowTaskBuilder>)>();
        private Action<FluentWorkflowTaskBuilder> _default;

        public SwitchBuilder Case(string expression, Action<FluentWorkflowTaskBuilder> configure)
        {
            _cases.Add((expression, configure));
            return this;
        }

        public SwitchBuilder Default(Action<FluentWorkflowTaskBuilder> configure)
        {
            // Calling this again replaces the earlier default. Passing null removes it.
            _default = configure;
            return this;
        }

        /// <summary>
        /// This returns the live list and not a copy.
        /// </summary>
        internal List<(string expression, Action<FluentWorkflowTaskBuilder> configure)> GetCases() => _cases;
        internal Action<FluentWorkflowTaskBuilder> GetDefault() => _default;
    }
}
