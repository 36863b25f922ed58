/*
 * Runs another workflow as one step of the current one. The workflow comes from an IWorkflow
 * input, or failing that from a byte[] input that is decoded as UTF-8 and loaded through
 * Workflow.Load. ExecuteWorkflow starts it either with the current context or with none, depending
 * on DataHandoverEnabled. The context it returns becomes this task's output and, with
 * MergeOutputEnabled, is also merged into the current context. The started workflow is kept in a
 * field so DoTearDownAsync can stop it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions", "Runtime")]
    [WorkflowTaskInputDefinition(typeof(IWorkflow),
        Description = "Expects an object of type IWorkflow.",
        IsRequired = true,
        IsDefault = true)]
    [WorkflowTaskInputDefinition(typeof(byte[]),
        Description = "Expects a byte[] containing the serialized workflow (AWFC).",
        IsOptional = true)]
    [WorkflowTaskOutputDefinition(typeof(IDictionary<string, object>),
        Description = "Emits the workflows data context as IDictionary<string, object>.",
        IsDefault = true)]
    [Description("A task that executes a workflow.")]
    public sealed class ExecuteWorkflowTask : WorkflowTaskBase
    {
        #region Fields

        private bool _dataHandoverEnabled;
        private bool _mergeOutputEnabled;
        private bool _waitForCompletion;
        /// <summary>
        /// The workflow started by the latest DoAsync; each run overwrites it, and DoTearDownAsync
        /// stops whichever one is held here.
        /// </summary>
        private IWorkflow _workflow = null;

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets or sets a value indicating whether [data handover enabled].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [data handover enabled]; otherwise, <c>false</c>.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Data Handover Enabled")]
        [Description("Enable data handover between workflows.")]
        public bool DataHandoverEnabled
        {
            get => _dataHandoverEnabled;
            set => SetField(ref _dataHandoverEnabled, value);
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [merge output enabled].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [merge output enabled]; otherwise, <c>false</c>.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Merge Output Enabled")]
        [Description("Merge the output of the executed workflow with the current workflow.")]
        public bool MergeOutputEnabled
        {
            get => _mergeOutputEnabled;
            set => SetField(ref _mergeOutputEnabled, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether [wait for completion].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [wait for completion]; otherwise, <c>false</c>.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Wait For Completion")]
        [Description("Wait for the workflow to complete before continuing.")]
        public bool WaitForCompletion
        {
            get => _waitForCompletion;
            set => SetField(ref _waitForCompletion, value);
        }

        #endregion

        public ExecuteWorkflowTask()
        {
            Name = "Execute Workflow Task";
        }

        protected override async Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // The IWorkflow input takes precedence, and the byte buffer is only read when that
            // input is null.
            _workflow = GetInput<IWorkflow>(context) ?? TryDeserializeFromBuffer(context);

            if (_workflow == null)
            {
                Logger.LogError("No workflow found to execute");
                // No output is set here, so later tasks see no result from this step.
                return false;
            }

            Logger.LogDebug("Executing workflow: {Workflow}", _workflow);

            if (WaitForCompletion)
            {
                var result = await ExecuteWorkflow(context, _workflow);
                // After StartAsync returns, the loop keeps polling CheckHasCompleted every 50 ms
                // until the child reports completion or cancellation is requested; Task.Delay with
                // a cancelled token throws TaskCanceledException out of DoAsync.
                while (!CancellationToken.IsCancellationRequested && !_workflow.CheckHasCompleted())
                {
                    await Task.Delay(50, CancellationToken);
                }

                SetOutput(context, result);
                if (MergeOutputEnabled)
                {
                    // Merging copies the child's resulting variables into this workflow's context,
                    // so later tasks can read them directly and not only through the output.
                    context.MergeFrom(result);
                }
            }
            else
            {
                // The same start, output and merge steps run inside Task.Run, and the awaited task
                // finishes only after SetOutput and the optional merge have run.
                await Task.Run(async () =>
                {
                    var workflowResult = await ExecuteWorkflow(context, _workflow);
                    SetOutput(context, workflowResult);
                    if (MergeOutputEnabled)
                    {
                        context.MergeFrom(workflowResult);
                    }
                });
            }

            return true;
        }

        private async Task<IWorkflowDataContext> ExecuteWorkflow(IWorkflowDataContext context, IWorkflow workflow)
        {
            if (DataHandoverEnabled)
            {
                // With handover enabled the child receives this workflow's context, so it can read
                // the variables set so far.
                return await workflow.StartAsync(context, true);
            }

            // Without handover the child starts with no context from this workflow.
            return await workflow.StartAsync(null, false);
        }

        private IWorkflow TryDeserializeFromBuffer(IWorkflowDataContext context)
        {
            var buffer = GetInput<byte[]>(context);
            // The buffer is treated as UTF-8 text of a serialized workflow; a null buffer yields
            // null, which leads to the error path in DoAsync.
            return buffer == null ? null : Workflow.Load(Encoding.UTF8.GetString(buffer));
        }

        /// <inheritdoc />
        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        /// <inheritdoc />
        protected override async Task<bool> DoTearDownAsync()
        {
            // Teardown before any successful DoAsync finds no workflow and does nothing.
            if (_workflow != null)
            {
                await _workflow.StopAsync();
            }

            return true;
        }
    }
}
