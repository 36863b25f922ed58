/*
 * Reads an optional exception input and writes it to the output as text, either its message alone
 * or its full ToString form.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

using Microsoft.Extensions.Logging;

using System.ComponentModel;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core", "Logical")]
    [WorkflowTaskInputDefinition(typeof(System.Exception), Description = "The exception to retrieve from the workflow context", IsRequired = false, IsDefault = true, IsOptional = true)]
    [WorkflowTaskOutputDefinition(typeof(string), Description = "Provides the exception as a string representation.", IsDefault = true)]
    [Description("A task that retrieves the exception from the workflow context and optionally provides only the exception message.")]
    public sealed class GetExceptionTask : WorkflowTaskBase
    {
        private bool _messageOnly;

        public GetExceptionTask()
        {
            Name = "Get Exception Text Task";
        }

        [Category("0 - Task Specific")]
        [DisplayName("Message Only")]
        [Description("Provides just the message text instead of the full exception with stacktrace.")]
        public bool MessageOnly
        {
            get => _messageOnly;
            set => SetField(ref _messageOnly, value);
        }

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // When no exception is bound or it is null, a warning is logged, the output is left
            // unset and the task still reports true.
            var exception = GetInput<System.Exception>(context);
            if (exception == null)
            {
                Logger.LogWarning("No exception found");
                return Task.FromResult(true);
            }

            // ToString adds the type name, inner exceptions and stack trace: "Timeout" with
            // MessageOnly becomes "System.TimeoutException: Timeout" followed by the trace without
            // it.
            SetOutput(context, MessageOnly ? exception.Message : exception.ToString());
            return Task.FromResult(true);
        }

        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }
    }
}
