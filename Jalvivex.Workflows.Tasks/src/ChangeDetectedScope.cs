/*
 * Runs its child branch only when its expression's value differs from the value saved after the
 * last run that executed the branch. The previous value is read as JSON from a state file,
 * deserialized into the current value's runtime type and compared with Equals. On a change the
 * branch runs and the new value is written back; otherwise the branch is cancelled.
 */
using Jalvivex.Workflows.Contracts;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that evaluates the expression from above and executes its children scope tasks if a change in value is detected
    /// </summary>
    [Description("A task that executes its scope-tasks only if a change is detected in the expression value.")]
    public sealed class ChangeDetectedScope : StatedScopeTaskBase
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ChangeDetectedScope"/> class.
        /// </summary>
        public ChangeDetectedScope()
        {
            Name = "Change Detected Scope";
        }
        #endregion

        /// <summary>
        /// conclusion method - completes the scope.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="scopedContext"></param>
        /// <returns></returns>
        protected override Task<bool> DoConclusionAsync(IWorkflowDataContext context, IWorkflowDataContext scopedContext)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Enter the scope here - this is the start of the scope
        /// </summary>
        /// <param name="context">the context</param>
        /// <returns>the scoped context</returns>
        protected override async Task<IWorkflowDataContext> DoScopedAsync(IWorkflowDataContext context)
        {
            var expressionValue = ResolveExpression<Object>(true);
            var fullPath = GetPersistenceStateFile(context);

            // A fresh object equals nothing else, so a missing or unreadable file counts as a
            // change and the branch runs.
            var lastRunExpressionValue = new object();
            IWorkflowDataContext branchContext = null;

            if (File.Exists(fullPath))
            {
                try
                {
                    var persistedJson = File.ReadAllText(fullPath);
                    var jsonSettings = Workflow.GetJsonSerializerSettings();
                    // Deserializing into the current value's type lets Equals compare like with
                    // like. For example, a saved 5 and a resolved 5 are equal and the branch is
                    // skipped, while a resolved 6 runs the branch and saves 6.
                    lastRunExpressionValue = JsonConvert.DeserializeObject(persistedJson, expressionValue?.GetType() ?? typeof(object), jsonSettings);
                }
                catch (Exception)
                {
                    lastRunExpressionValue = new object();
                }
            }

            if (!(Object.Equals(lastRunExpressionValue, expressionValue)))
            {
                branchContext = await DoExecuteScopeBranchAsync(context);
                var jsonSettings = Workflow.GetJsonSerializerSettings();
                var serializedValue = JsonConvert.SerializeObject(expressionValue, jsonSettings);
                // The file is written only after the branch returns, so a branch that throws
                // leaves the old value in place and the next run tries again.
                File.WriteAllText(fullPath, serializedValue);
            }
            else
            {
                CancelScopeBranch();
            }
            // Null when no change was detected.
            return branchContext;
        }
    }
}
