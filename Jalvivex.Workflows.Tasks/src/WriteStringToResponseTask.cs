/*
 * Resolves the Content expression and sends it as the UTF-8 body of an HTTP listener response
 * taken from the input. A blank result writes nothing and leaves the response open. Otherwise the
 * content length is set, the bytes are written and the output stream is disposed. Content and the
 * hidden Expression property share base storage so older workflows still load.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Tasks;

using System;
using System.ComponentModel;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O", AddToBasicCollection = true, IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Converter.png")]
    [WorkflowTaskInputDefinition(typeof(HttpListenerResponse), Description = "Expects a .NET HttpListenerResponse Object", IsDefault = true, IsRequired = true)]
    [WorkflowTaskInputDefinition(typeof(string), Description = "The string content to write.")]
    [Description("Writes a string to an existing response.")]
    public sealed class WriteStringToResponseTask : ExpressionWorkflowTaskBase
    {
        public WriteStringToResponseTask()
        {
            Name = "Write String To Listener-Response Task";
        }

        [Category("0 - Task Specific")]
        [DisplayName("Content")]
        [Description("The content to write. You can use previously defined variables here as well.")]
        public string Content
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [System.Obsolete("Use Content instead. Kept for loading legacy workflows.")]
        public new string Expression
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Keeps the legacy Expression name out of saved output, so only Content carries the value.
        /// </summary>
        public new bool ShouldSerializeExpression() => false;

        protected override async Task<bool> DoAsync(IWorkflowDataContext context)
        {
            var content = ResolveExpression<string>();
            // The input is read as an HttpListenerContext, and its Response is used.
            var listenerResponse = GetInput<HttpListenerContext>(context)?.Response;
            if (string.IsNullOrWhiteSpace(content))
            {
                return true;
            }

            var data = Encoding.UTF8.GetBytes(content);
            // The length is the UTF-8 byte count, not the character count: "héllo" has 5
            // characters but 6 bytes, and it is set before any body bytes are written.
            listenerResponse.ContentLength64 = data.Length;
            // Disposing the stream closes it, so nothing more can be added to this response's body
            // afterward.
            using var output = listenerResponse.OutputStream;
            await output.WriteAsync(data, 0, data.Length);
            return true;
        }

        protected override Task<bool> DoSetupAsync()
        {
            // called when the task has been initialized allowing reacting to properties
            return Task.FromResult(true);
        }

        protected override Task<bool> DoTearDownAsync()
        {
            // called when the task is no longer going to be used
            return Task.FromResult(true);
        }
    }
}
