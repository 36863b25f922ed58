/*
 * Builds a workflow task tree through chained calls: each step method creates a workflow task,
 * adds it as a child of the builder's current parent and returns a new builder rooted at that
 * task, so a plain chain nests each step under the previous one. If, Switch, Loop and the scope
 * methods fill their branch bodies through separate builders rooted at StartTask slots, and only
 * then attach the branching task to the parent. Then moves the next step beside a condition or
 * scope rather than into it. Configuration methods change the task returned by GetTask, which is
 * the last task this builder added or, on a freshly returned builder, the task it is rooted at.
 * Expression and literal arguments go through ExpressionMarker for the workflow's version, and
 * Build or Commit hand control back to the FluentWorkflowBuilder.
 */
using System;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Tasks;
using Jalvivex.Workflows.Tasks;

namespace Jalvivex.Workflows.Fluent
{
    /// <summary>
    /// Each instance is bound to one parent task, while the workflow builder and settings are
    /// passed unchanged to every builder derived from it through Advance, Then or branch bodies.
    /// </summary>
    public class FluentWorkflowTaskBuilder
    {
        /// <summary>
        /// Returned by Commit, used by Build and handed to every derived builder.
        /// </summary>
        private readonly FluentWorkflowBuilder _workflowBuilder;
        /// <summary>
        /// May be null; TargetVersion reads it through null-conditional access.
        /// </summary>
        private readonly FluentWorkflowSettings _settings;
        /// <summary>
        /// The task that every step method on this builder adds its new task to as a child; it is
        /// fixed for the builder's lifetime.
        /// </summary>
        private readonly IWorkflowTaskBase _parentTask;

        /// <summary>
        /// Set by Advance to the most recently added step and read by GetTask; it stays null until
        /// this builder adds an advancing step, so configuration calls then target _parentTask.
        /// </summary>
        public IWorkflowTaskBase Task { get; private set; }

        /// <summary>
        /// Starts a fresh builder for the next step. For a plain task it is rooted at that task, as
        /// after Advance. For a condition or scope with a recorded parent it is rooted at that
        /// parent, so the step follows the branch instead of becoming an extra branch slot. With no
        /// recorded parent it stays rooted at the task itself.
        /// </summary>
        public FluentWorkflowTaskBuilder Then => new FluentWorkflowTaskBuilder(_workflowBuilder, _settings, ContinuationOf(GetTask()));

        /// <summary>
        /// A condition or scope task runs only its branch slots, so the step after it is added
        /// beside it, to its parent, which runs it once the condition or scope has finished.
        /// </summary>
        private static IWorkflowTaskBase ContinuationOf(IWorkflowTaskBase task) =>
            task is ConditionQueryTask or TransactionScopeTaskBase && task is WorkflowTaskBase { Parents.Count: > 0 } branching
                ? branching.Parents[0]
                : task;

        /// <summary>
        /// Internal, so code outside the assembly gets builders only from other builder calls; no
        /// argument is checked here.
        /// </summary>
        internal FluentWorkflowTaskBuilder(FluentWorkflowBuilder workflowBuilder, FluentWorkflowSettings settings,
            IWorkflowTaskBase parentTask)
        {
            _workflowBuilder = workflowBuilder;
            _settings = settings;
            _parentTask = parentTask;
        }

        #region Basic Task Operations

        /// <summary>
        /// The task is created with its parameterless constructor and configure adjusts it before
        /// it is attached, so the parent receives it fully set up; a null configure leaves the
        /// defaults.
        /// </summary>
        public FluentWorkflowTaskBuilder Do<TTask>(Action<TTask> configure = null) where TTask : IWorkflowTaskBase, new()
        {
            var task = new TTask();
            configure?.Invoke(task);
            _parentTask.AddChildAsync(task);
            // The returned builder is rooted at the new task, so Do<A>().Do<B>() makes B a child
            // of A, and Do<A>().Named("x") renames A.
            return Advance(task);
        }

        /// <summary>
        /// Same as the generic overload, but for a task instance the caller has already built and
        /// configured.
        /// </summary>
        public FluentWorkflowTaskBuilder Do(IWorkflowTaskBase task)
        {
            _parentTask.AddChildAsync(task);
            return Advance(task);
        }

        /// <summary>Alias for <see cref="Do{TTask}"/>. Appends a task as the next sequential step.</summary>
        public FluentWorkflowTaskBuilder AddTask<TTask>(Action<TTask> configure = null) where TTask : IWorkflowTaskBase, new()
            => Do(configure);

        /// <summary>Alias for <see cref="Do(IWorkflowTaskBase)"/>.</summary>
        public FluentWorkflowTaskBuilder AddChildTask(IWorkflowTaskBase task)
            => Do(task);

        /// <summary>Alias for <see cref="Do{TTask}"/>.</summary>
        public FluentWorkflowTaskBuilder AddChildTask<TTask>(Action<TTask> configure = null) where TTask : IWorkflowTaskBase, new()
            => Do(configure);

        /// <summary>
        /// Adds <paramref name="task"/> as a child of the current parent without advancing the builder.
        /// </summary>
        public FluentWorkflowTaskBuilder AddBranchTask(IWorkflowTaskBase task)
        {
            // Because the builder stays on the same parent, repeated calls attach several siblings
            // under it and leave Task unchanged for configuration calls.
            _parentTask.AddChildAsync(task);
            return this;
        }

        /// <summary>
        /// <see cref="AddBranchTask(IWorkflowTaskBase)"/> with an inline-configured task type.
        /// </summary>
        public FluentWorkflowTaskBuilder AddBranch<TTask>(Action<TTask> configure = null) where TTask : IWorkflowTaskBase, new()
        {
            // Configured before attaching, as in Do<TTask>, but Task is not updated, so a
            // following Named still targets the previously advanced step or the parent.
            var task = new TTask();
            configure?.Invoke(task);
            _parentTask.AddChildAsync(task);
            return this;
        }

        /// <summary>
        /// Attaches the given tasks as siblings under the current parent in array order without
        /// advancing, so configuration calls and the next step still use the previous task; an
        /// empty array adds nothing.
        /// </summary>
        public FluentWorkflowTaskBuilder Parallel(params IWorkflowTaskBase[] tasks)
        {
            foreach (var task in tasks)
            {
                _parentTask.AddChildAsync(task);
            }

            return this;
        }

        public FluentWorkflowTaskBuilder AddAsyncChildTask(IWorkflowTaskBase task)
        {
            // The task is wrapped in a new AsyncTask named after it, so a task named Load gives a
            // wrapper named "ASYNC Load"; only the wrapper goes directly under the parent.
            var asyncChild = new AsyncTask { Name = $"ASYNC {task.Name}" };
            asyncChild.AddChildAsync(task);
            _parentTask.AddChildAsync(asyncChild);
            // Advances to the wrapped task, not to the wrapper, so the next chained step nests
            // inside that task beneath the AsyncTask, and configuration calls reach the wrapped
            // task.
            return Advance(task);
        }

        public FluentWorkflowTaskBuilder Async(string name = null, bool useThreadPool = true)
        {
            // The name falls back to "ASYNC" when null; advancing to the AsyncTask makes the
            // following chained steps its children.
            var asyncTask = new AsyncTask { Name = name ?? "ASYNC", UseThreadPool = useThreadPool };
            _parentTask.AddChildAsync(asyncTask);
            return Advance(asyncTask);
        }

        public FluentWorkflowTaskBuilder If(string expression,
            Action<FluentWorkflowTaskBuilder> then,
            Action<FluentWorkflowTaskBuilder> @else = null,
            string name = null)
        {
            // The display name uses the stripped expression cut to 40 characters, so a
            // 50-character expression gives "IF (", its first 40 characters, an ellipsis and ")";
            // Condition keeps the full marked expression.
            var condition = new ConditionQueryTask
            {
                Name = name ?? $"IF ({Truncate(ExpressionMarker.Strip(expression), 40)})",
                Condition = MarkExpression(expression)
            };

            // Each branch is a StartTask slot filled through its own builder before it is
            // attached, so steps added inside the then callback never touch this builder's parent.
            var thenBranch = new StartTask { Name = "THEN" };
            var thenBuilder = new FluentWorkflowTaskBuilder(_workflowBuilder, _settings, thenBranch);
            then?.Invoke(thenBuilder);
            // THEN is attached before ELSE, so it becomes the condition's first child and ELSE the
            // second.
            condition.AddChildAsync(thenBranch);

            // The ELSE slot is created and attached even when no else callback is given, so If
            // always gives the condition both slots.
            var elseBranch = new StartTask { Name = "ELSE" };
            if (@else != null)
            {
                var elseBuilder = new FluentWorkflowTaskBuilder(_workflowBuilder, _settings, elseBranch);
                @else(elseBuilder);
            }
            condition.AddChildAsync(elseBranch);

            _parentTask.AddChildAsync(condition);
            // The returned builder is rooted at the condition, so a directly chained step would
            // become a further child of it; Then reroutes to the condition's parent instead.
            return Advance(condition);
        }

        public FluentWorkflowTaskBuilder Decide(string expression, string name,
            Action<FluentWorkflowTaskBuilder> whenTrue,
            Action<FluentWorkflowTaskBuilder> whenFalse = null)
        {
            // Only the argument order differs from If: name is required here and becomes If's
            // optional name.
            return If(expression, whenTrue, whenFalse, name);
        }

        /// <summary>
        /// Multi-way branch. Each <see cref="SwitchBuilder.Case"/> becomes an
        /// <see cref="ConditionQueryTask"/> evaluated in order; the first matching case's body runs and the rest are skipped.
        /// The optional <see cref="SwitchBuilder.Default"/> body runs only when no case matches.
        /// </summary>
        /// <remarks>
        /// Implemented as nested ConditionQueryTasks: <c>Switch(c1).Else(Switch(c2).Else(default))</c>.
        /// </remarks>
        public FluentWorkflowTaskBuilder Switch(Action<SwitchBuilder> configure, string name = null)
        {
            // configure must not be null; it runs at once and fills the SwitchBuilder before any
            // task is created.
            var sb = new SwitchBuilder();
            configure(sb);
            return BuildSwitchChain(sb, name);
        }

        public FluentWorkflowTaskBuilder Loop(string expression, Action<FluentWorkflowTaskBuilder> body, string name = null)
        {
            // The name takes at most 30 characters of the stripped expression, while Expression
            // keeps the marked form.
            var loop = new LoopTask
            {
                Name = name ?? $"LOOP WHILE ({Truncate(ExpressionMarker.Strip(expression), 30)})",
                Expression = MarkExpression(expression)
            };
            // The body slot is attached before the "Loop Conclusion" slot, so the body is the
            // loop's first child and the conclusion its second; the body callback runs before the
            // loop joins the parent.
            var bodyTask = new StartTask { Name = "Loop Body" };
            var bodyBuilder = new FluentWorkflowTaskBuilder(_workflowBuilder, _settings, bodyTask);
            body?.Invoke(bodyBuilder);
            loop.AddChildAsync(bodyTask);
            var exitTask = new StartTask { Name = "Loop Conclusion" };
            loop.AddChildAsync(exitTask);
            _parentTask.AddChildAsync(loop);
            return Advance(loop);
        }

        /// <summary>
        /// Time-throttled scope: the body executes at most once per <paramref name="interval"/>.
        /// Throttle state is persisted under <paramref name="persistenceId"/> when one is given.
        /// </summary>
        public FluentWorkflowTaskBuilder Throttle(TimeSpan interval,
            Action<FluentWorkflowTaskBuilder> body,
            string persistenceId = null,
            string name = null)
        {
            // The default name uses TimeSpan's standard format, so five minutes gives "THROTTLE
            // (00:05:00)".
            var scope = new TimeThrottledScope
            {
                Name = name ?? $"THROTTLE ({interval})",
                Interval = interval
            };
            // Assigned only when given, so a null persistenceId keeps whatever identifier the
            // scope starts with.
            if (persistenceId != null) scope.PersistenceIdentifier = persistenceId;

            // Name must be set before wiring, because the body and conclusion slots are named
            // after it, for example "THROTTLE (00:05:00) Body".
            WireTransactionScope(scope, body);
            _parentTask.AddChildAsync(scope);
            return Advance(scope);
        }

        public FluentWorkflowTaskBuilder OnChange(string expression,
            Action<FluentWorkflowTaskBuilder> body,
            string persistenceId = null,
            string name = null)
        {
            // StateValue receives the marked expression, and the default name shows at most 30
            // characters of its stripped form.
            var scope = new ChangeDetectedScope
            {
                Name = name ?? $"ON CHANGE ({Truncate(ExpressionMarker.Strip(expression), 30)})",
                StateValue = MarkExpression(expression)
            };
            // As in Throttle, the scope's own identifier is replaced only when one is given.
            if (persistenceId != null) scope.PersistenceIdentifier = persistenceId;

            WireTransactionScope(scope, body);
            _parentTask.AddChildAsync(scope);
            return Advance(scope);
        }

        public FluentWorkflowTaskBuilder ForEach(string collectionExpression,
            Action<FluentWorkflowTaskBuilder> body,
            string elementVariableName = null,
            string name = null)
        {
            // Expression receives the marked collection expression; the element variable name is
            // overridden only when given, otherwise the ForEachTask keeps its own value.
            var scope = new ForEachTask
            {
                Name = name ?? $"FOR EACH ({Truncate(ExpressionMarker.Strip(collectionExpression), 30)})",
                Expression = MarkExpression(collectionExpression)
            };
            if (elementVariableName != null) scope.ElementVariableName = elementVariableName;

            WireTransactionScope(scope, body);
            _parentTask.AddChildAsync(scope);
            return Advance(scope);
        }

        public FluentWorkflowTaskBuilder Synchronize(string name = null)
        {
            // SynchronizeThreads and TreatAsAndGate are always set together; no parameter lets a
            // caller set either one alone.
            var sync = new MergeTask
            {
                Name = name ?? "SYNCHRONIZE",
                SynchronizeThreads = true,
                TreatAsAndGate = true
            };
            _parentTask.AddChildAsync(sync);
            return Advance(sync);
        }

        /// <summary>Deprecated alias for <see cref="Synchronize"/>.</summary>
        [Obsolete("Use Synchronize(...) instead.")]
        public FluentWorkflowTaskBuilder Merge(string name = null) => Synchronize(name);

        public FluentWorkflowTaskBuilder Wait(TimeSpan duration, string name = null)
        {
            // Delegates with zero tolerance.
            return Wait(duration, TimeSpan.Zero, name);
        }

        public FluentWorkflowTaskBuilder Wait(TimeSpan duration, TimeSpan tolerance, string name = null)
        {
            // Milliseconds are truncated to int, so 1.5 ms becomes 1 and 2.5 s becomes 2500; the
            // default name shows the TimeSpan, for example "WAIT 00:00:02.5000000".
            var waitTask = new WaitTask
            {
                Name = name ?? $"WAIT {duration}",
                Interval = (int)duration.TotalMilliseconds,
                Tolerance = (int)tolerance.TotalMilliseconds
            };
            _parentTask.AddChildAsync(waitTask);
            return Advance(waitTask);
        }

        public FluentWorkflowTaskBuilder Print(string text, ConsoleColor? color = null, string name = null)
        {
            // Message goes through MarkLiteral, unlike PrintExpression, which uses MarkExpression
            // for the same property; a null color is passed on as null.
            var print = new DebugOutputTask
            {
                Name = name ?? "PRINT",
                Message = MarkLiteral(text),
                Color = color
            };
            _parentTask.AddChildAsync(print);
            return Advance(print);
        }

        public FluentWorkflowTaskBuilder PrintExpression(string expression, ConsoleColor? color = null, string name = null)
        {
            var print = new DebugOutputTask
            {
                Name = name ?? "PRINT",
                Message = MarkExpression(expression),
                Color = color
            };
            _parentTask.AddChildAsync(print);
            return Advance(print);
        }

        public FluentWorkflowTaskBuilder SetVariable(string variableName, string expression, string name = null)
        {
            // variableName becomes CustomOutputVariableName and also appears in the default name,
            // for example "SET total".
            var setVariable = new SetVariableTask
            {
                Name = name ?? $"SET {variableName}",
                Value = MarkExpression(expression),
                CustomOutputVariableName = variableName
            };
            _parentTask.AddChildAsync(setVariable);
            return Advance(setVariable);
        }

        /// <summary>
        /// Alias for <see cref="SetVariable"/>. Evaluates <paramref name="expression"/>
        /// and assigns the result to the named variable.
        /// </summary>
        public FluentWorkflowTaskBuilder Set(string variableName, string expression, string name = null)
            => SetVariable(variableName, expression, name);

        public FluentWorkflowTaskBuilder SetValue(string variableName, string text, string name = null)
        {
            // Identical to SetVariable except that the value goes through MarkLiteral instead of
            // MarkExpression.
            var setValue = new SetVariableTask
            {
                Name = name ?? $"SET {variableName}",
                Value = MarkLiteral(text),
                CustomOutputVariableName = variableName
            };
            _parentTask.AddChildAsync(setValue);
            return Advance(setValue);
        }

        public FluentWorkflowTaskBuilder ReadFile(string filePath, string outputVariable = null, string name = null)
        {
            // The path is marked as a literal and shown in the default name; the output variable
            // is overridden only when given.
            var read = new ReadFileTask { Name = name ?? $"READ {filePath}", FileName = MarkLiteral(filePath) };
            if (outputVariable != null) read.CustomOutputVariableName = outputVariable;
            _parentTask.AddChildAsync(read);
            return Advance(read);
        }

        public FluentWorkflowTaskBuilder ReadFileExpression(string expression, string outputVariable = null, string name = null)
        {
            // Same as ReadFile, but FileName is marked as an expression and the default name is
            // fixed, without the expression in it.
            var read = new ReadFileTask { Name = name ?? "READ (expr)", FileName = MarkExpression(expression) };
            if (outputVariable != null) read.CustomOutputVariableName = outputVariable;
            _parentTask.AddChildAsync(read);
            return Advance(read);
        }

        public FluentWorkflowTaskBuilder WriteFile(string filePath, string inputVariable = null, bool append = false, string name = null)
        {
            // AppendData takes append as given; the input variable is overridden only when given.
            var write = new WriteFileTask
            {
                Name = name ?? $"WRITE {filePath}",
                FileName = MarkLiteral(filePath),
                AppendData = append
            };
            if (inputVariable != null) write.CustomInputVariableName = inputVariable;
            _parentTask.AddChildAsync(write);
            return Advance(write);
        }

        public FluentWorkflowTaskBuilder WriteFileExpression(string expression, string inputVariable = null, bool append = false, string name = null)
        {
            var write = new WriteFileTask
            {
                Name = name ?? "WRITE (expr)",
                FileName = MarkExpression(expression),
                AppendData = append
            };
            if (inputVariable != null) write.CustomInputVariableName = inputVariable;
            _parentTask.AddChildAsync(write);
            return Advance(write);
        }

        public FluentWorkflowTaskBuilder DownloadFile(string url, string outputVariable = null,
            string userName = null, string password = null, string name = null)
        {
            // Url is marked as a literal and appears as written in the default name.
            var download = new DownloadFileTask { Name = name ?? $"DOWNLOAD {url}", Url = MarkLiteral(url) };
            ConfigureDownload(download, outputVariable, userName, password);
            _parentTask.AddChildAsync(download);
            return Advance(download);
        }

        public FluentWorkflowTaskBuilder DownloadFileExpression(string expression, string outputVariable = null,
            string userName = null, string password = null, string name = null)
        {
            var download = new DownloadFileTask { Name = name ?? "DOWNLOAD (expr)", Url = MarkExpression(expression) };
            ConfigureDownload(download, outputVariable, userName, password);
            _parentTask.AddChildAsync(download);
            return Advance(download);
        }

        /// <summary>
        /// Shared by both download methods. Each setting is applied only when non-null, and user
        /// name and password are always marked as literals, even when the URL is an expression.
        /// </summary>
        private void ConfigureDownload(DownloadFileTask task, string outputVariable, string userName, string password)
        {
            if (outputVariable != null) task.CustomOutputVariableName = outputVariable;
            if (userName != null) task.UserName = MarkLiteral(userName);
            if (password != null) task.Password = MarkLiteral(password);
        }
        #endregion

        #region Task Configuration

        public FluentWorkflowTaskBuilder Named(string name)
        {
            // On a builder whose Task is still null, this renames the task the builder is rooted
            // at.
            GetTask().Name = name;
            return this;
        }

        public FluentWorkflowTaskBuilder WithInput(string variableName)
        {
            GetTask().CustomInputVariableName = variableName;
            return this;
        }

        public FluentWorkflowTaskBuilder WithOutput(string variableName)
        {
            GetTask().CustomOutputVariableName = variableName;
            return this;
        }

        /// <summary>
        /// Each argument is applied only when non-null, so WithVariables(output: "x") leaves the
        /// input variable as it was.
        /// </summary>
        public FluentWorkflowTaskBuilder WithVariables(string input = null, string output = null)
        {
            if (input != null) GetTask().CustomInputVariableName = input;
            if (output != null) GetTask().CustomOutputVariableName = output;
            return this;
        }

        public FluentWorkflowTaskBuilder IgnoreErrors()
        {
            GetTask().ContinueOnError = true;
            return this;
        }

        public FluentWorkflowTaskBuilder Retry(TimeSpan interval, int maxRetries = 3)
        {
            // interval and maxRetries are not checked, so zero or negative values are stored as
            // given.
            var task = GetTask();
            task.RetryEnabled = true;
            task.RetryInterval = interval;
            task.MaxRetries = maxRetries;
            return this;
        }

        public FluentWorkflowTaskBuilder WithErrorHandling(bool continueOnError = true,
            int retryCount = 0,
            TimeSpan? retryInterval = null)
        {
            // Passing false calls nothing, so a ContinueOnError already set to true stays true.
            if (continueOnError)
            {
                IgnoreErrors();
            }

            // With retryCount 0 the retry settings are left untouched. A positive count without an
            // interval retries every 5 seconds, so WithErrorHandling(retryCount: 2) gives
            // RetryInterval 00:00:05 and MaxRetries 2.
            if (retryCount > 0)
            {
                Retry(retryInterval ?? TimeSpan.FromSeconds(5), retryCount);
            }

            return this;
        }

        public FluentWorkflowTaskBuilder WithDelay(TimeSpan? before = null, TimeSpan? after = null)
        {
            var task = GetTask();
            // Each delay is set only when given and is truncated to whole milliseconds.
            if (before.HasValue)
                task.PreActionInterval = (int)before.Value.TotalMilliseconds;
            if (after.HasValue)
                task.PostActionInterval = (int)after.Value.TotalMilliseconds;

            return this;
        }

        public FluentWorkflowTaskBuilder UseGlobalVariableSpace()
        {
            GetTask().UseGlobalVariable = true;
            return this;
        }

        public FluentWorkflowTaskBuilder UseParentScopeForInput()
        {
            GetTask().UseParentScopeForInput = true;
            return this;
        }

        public FluentWorkflowTaskBuilder UseParentScopeForOutput()
        {
            GetTask().UseParentScopeForOutput = true;
            return this;
        }

        public FluentWorkflowTaskBuilder UseGlobalScopeForInput()
        {
            GetTask().UseGlobalScopeForInput = true;
            return this;
        }

        public FluentWorkflowTaskBuilder UseGlobalScopeForOutput()
        {
            GetTask().UseGlobalScopeForOutput = true;
            return this;
        }

        public FluentWorkflowTaskBuilder BreakOnDebug(bool beforeExecution = true, bool afterExecution = false)
        {
            // Both flags are always assigned, so BreakOnDebug() with its defaults also clears an
            // earlier post-execution break.
            var task = GetTask();
            task.BreakOnPreExecution = beforeExecution;
            task.BreakOnPostExecution = afterExecution;
            return this;
        }

        public FluentWorkflowTaskBuilder SkipOnDebug()
        {
            GetTask().IgnoreIfDebuggerIsAttached = true;
            return this;
        }

        public FluentWorkflowTaskBuilder Configure<TTask>(Action<TTask> configure)
            where TTask : IWorkflowTaskBase
        {
            var task = GetTask();
            // If the current task is not a TTask, the call does nothing and raises no error.
            if (task is TTask typedTask)
            {
                configure?.Invoke(typedTask);
            }

            return this;
        }

        public FluentWorkflowTaskBuilder SetInputVariable(string variableName)
        {
            return WithInput(variableName);
        }

        public FluentWorkflowTaskBuilder SetOutputVariable(string variableName)
        {
            return WithOutput(variableName);
        }
        #endregion

        #region Finalization

        /// <summary>
        /// Returns the shared workflow builder; nothing is finalized here, and the task tree stays
        /// as built.
        /// </summary>
        public FluentWorkflowBuilder Commit()
        {
            return _workflowBuilder;
        }

        public IWorkflow Build()
        {
            // Delegates to the workflow builder, so it builds the whole workflow no matter which
            // nested builder it is called on.
            return _workflowBuilder.Build();
        }
        #endregion

        #region Internal Helpers

        internal IWorkflowTaskBase GetTask()
        {
            // Falls back to the parent, so configuration calls made before this builder adds any
            // step apply to the task it is rooted at.
            return Task ?? _parentTask;
        }

        private FluentWorkflowTaskBuilder Advance(IWorkflowTaskBase task)
        {
            // Updating Task on this builder means a configuration call on the original builder,
            // and not only on the returned one, also reaches the new step.
            Task = task;
            return new FluentWorkflowTaskBuilder(_workflowBuilder, _settings, task);
        }

        /// <summary>
        /// Expression and literal arguments are marked through ExpressionMarker for the
        /// workflow's version, taken from the workflow settings (2 when not set).
        /// </summary>
        private int TargetVersion => _settings?.Workflow?.Version ?? 2;

        /// <summary>
        /// Every expression argument passes through here, so it is marked for TargetVersion.
        /// </summary>
        private string MarkExpression(string expression)
            => ExpressionMarker.ExpressionFor(expression, TargetVersion);

        private string MarkLiteral(string text)
            => ExpressionMarker.LiteralFor(text, TargetVersion);

        /// <summary>
        /// Builds a scope's two slots: first a body StartTask filled by the callback, then a
        /// conclusion StartTask, attached in that order so the body is the first child.
        /// </summary>
        private void WireTransactionScope(TransactionScopeTaskBase scope, Action<FluentWorkflowTaskBuilder> body)
        {
            var bodyTask = new StartTask { Name = $"{scope.Name} Body" };
            var bodyBuilder = new FluentWorkflowTaskBuilder(_workflowBuilder, _settings, bodyTask);
            body?.Invoke(bodyBuilder);
            scope.AddChildAsync(bodyTask);

            var exitTask = new StartTask { Name = $"{scope.Name} Conclusion" };
            scope.AddChildAsync(exitTask);
        }

        /// <summary>
        /// Builds a nested chain of ConditionQueryTasks from cases, with Default as the ultimate else.
        /// The outermost condition is added to the parent and the builder advances to it.
        /// </summary>
        private FluentWorkflowTaskBuilder BuildSwitchChain(SwitchBuilder sb, string name)
        {
            // Cases come back in the order Case was called, and that order is the order in which
            // the chain tests them.
            var cases = sb.GetCases();
            var defaultBody = sb.GetDefault();

            // Throws before any task is built, so a switch with no cases leaves the parent
            // unchanged.
            if (cases.Count == 0)
                throw new InvalidOperationException("Switch must have at least one Case.");

            // Build right-to-left: innermost (last case) first, then wrap with else-condition from left.
            IWorkflowTaskBase chain = null;
            // With cases c1, c2, c3 and a default, c3 is built first with the default as its else.
            // c2 gets an ELSE slot holding c3. c1, named "SWITCH (...)" or the given name, gets an
            // ELSE slot holding c2, and only c1 is added to the parent.
            for (int i = cases.Count - 1; i >= 0; i--)
            {
                var (markedExpr, body) = cases[i];
                // The stored case expression is stripped only for display and passes through
                // MarkExpression for the condition itself.
                var strippedForName = ExpressionMarker.Strip(markedExpr);
                // Only the outermost condition (i == 0) uses the caller's name; inner ones are
                // named ELSE IF with up to 30 characters of their expression.
                var condition = new ConditionQueryTask
                {
                    Name = i == 0
                        ? (name ?? $"SWITCH ({Truncate(strippedForName, 30)})")
                        : $"ELSE IF ({Truncate(strippedForName, 30)})",
                    Condition = MarkExpression(markedExpr)
                };

                // Case slots are numbered from 1 in the order the cases were added.
                var thenBranch = new StartTask { Name = $"Case {i + 1}" };
                var thenBuilder = new FluentWorkflowTaskBuilder(_workflowBuilder, _settings, thenBranch);
                body?.Invoke(thenBuilder);
                condition.AddChildAsync(thenBranch);

                // chain is non-null for every case except the last, so only the innermost
                // condition can take the default body.
                if (chain != null)
                {
                    // ELSE branch: continue with the inner chain (later cases / default)
                    var elseBranch = new StartTask { Name = "ELSE" };
                    elseBranch.AddChildAsync(chain);
                    condition.AddChildAsync(elseBranch);
                }
                else if (defaultBody != null)
                {
                    var elseBranch = new StartTask { Name = "Default" };
                    var elseBuilder = new FluentWorkflowTaskBuilder(_workflowBuilder, _settings, elseBranch);
                    defaultBody(elseBuilder);
                    condition.AddChildAsync(elseBranch);
                }
                else
                {
                    // No default: the last case's else branch is empty.
                    condition.AddChildAsync(new StartTask { Name = "ELSE (no-op)" });
                }

                // The condition just built becomes the inner chain for the next, earlier case.
                chain = condition;
            }

            // After the loop, chain is the first case's condition, the root of the nest.
            _parentTask.AddChildAsync(chain);
            return Advance(chain);
        }

        private static string Truncate(string value, int maxLength)
        {
            // Null or empty input yields an empty string, so an absent expression gives names such
            // as "IF ()".
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Longer values keep maxLength characters plus an ellipsis, so the result can be one
            // character longer than maxLength.
            return value.Length > maxLength ? value.Substring(0, maxLength) + "…" : value;
        }

        #endregion
    }
}
