/*
 * Runs its scope branch only when StateValue evaluates to true and the interval since the last
 * recorded run has passed; otherwise it cancels the branch. Each run's time is written to the lock
 * file from the base class, so the throttling holds across workflow executions. StateValue
 * defaults to =true, so by default only the interval decides.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// Implementation of a throttled scope. This task is useful if your downstream primitives take influence on the problem, e.g. process only one file per day.
    /// </summary>
    [Description("A task that executes its scope-tasks only once in a given interval and if the expression is evaluated as 'true'")]
    public sealed class TimeThrottledScope : StatedScopeTaskBase
    {
        #region Public properties
        /// <summary>
        /// Gets or sets the interval.
        /// </summary>
        /// <value>
        /// The interval.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Interval")]
        [Description("The interval to throttle the scope.")]
        public TimeSpan Interval { get => _interval; set => SetField(ref _interval, value, nameof(Interval)); }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="TimeThrottledScope" /> class.
        /// </summary>
        public TimeThrottledScope()
        {
            // Set some defaults
            Name = "Time Throttled Scope";
            StateValue = "=true";
        }

        #region Overrides of StatedScopeTaskBase

        /// <summary>
        /// Implements the actual desired conclusion behavior.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="scopedContext">The scoped context.</param>
        /// <returns></returns>
        protected override Task<bool> DoConclusionAsync(IWorkflowDataContext context, IWorkflowDataContext scopedContext)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Implements the concrete functionality of the scoped execution.
        /// </summary>
        /// <param name="context">The workflow data context.</param>
        /// <returns></returns>
        protected override async Task<IWorkflowDataContext> DoScopedAsync(IWorkflowDataContext context)
        {
            // Anything that does not evaluate to a bool, including null or the string true,
            // becomes null here and counts as false.
            var value = ResolveExpression<object>() as bool?;

            var fileName = GetPersistenceStateFile(context);

            // The context of the scope branch
            IWorkflowDataContext ctx = null;

            if (File.Exists(fileName))
            {
                // The invariant culture matches the format written below. Without a file, _start
                // keeps its last value, which is DateTimeOffset.MinValue on a fresh instance, so
                // the first run passes the interval check.
                _start = DateTimeOffset.Parse(File.ReadAllText(fileName), CultureInfo.InvariantCulture);
            }

            // The comparison is strict: with an Interval of one day and a run at 08:00, the next
            // run is allowed only after 08:00 the following day. An Interval of zero lets any
            // later call through.
            if (value.GetValueOrDefault() && DateTimeOffset.Now - _start > Interval)
            {
                ctx = await DoExecuteScopeBranchAsync(context);

                // The timestamp is taken after the branch finishes, so the interval counts from
                // the end of a run. The invariant default format drops fractions of a second.
                var text = DateTimeOffset.Now.ToString(CultureInfo.InvariantCulture);

                File.WriteAllText(fileName, text);
            }
            else
            {
                // A skipped run leaves the lock file untouched.
                CancelScopeBranch();
            }

            // ctx stays null whenever the branch was cancelled.
            return ctx;

        }

        #endregion
        private TimeSpan _interval;
        /// <summary>
        /// Kept between calls on this instance and overwritten whenever the lock file exists.
        /// </summary>
        private DateTimeOffset _start;
    }
}
