/*
 * Reads a file and emits its bytes. The path comes from the FileName expression when one is set,
 * otherwise from a FileInfo or string input, as WriteFileTask takes it.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O", AddToBasicCollection = true, ContentProperty = "FileName")]
    [WorkflowTaskInputDefinition(typeof(FileInfo), Description = "An optional FileInfo specifying the file to read.", IsOptional = true)]
    [WorkflowTaskInputDefinition(typeof(string), Description = "The file path.", IsOptional = true)]
    [WorkflowTaskOutputDefinition(typeof(byte[]), Description = "Emits the file data", IsDefault = true)]
    [Description("A task that reads a file")]
    public sealed class ReadFileTask : ExpressionWorkflowTaskBase
    {
        public ReadFileTask()
        {
            Name = "Read File Task";
        }

        [Category("0 - Task Specific")]
        [DisplayName("File Name")]
        [Description("The filename to read. You can use previously defined variables here as well.")]
        public string FileName
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            var fileName = !string.IsNullOrWhiteSpace(FileName)
                ? ResolveExpression<string>()
                : (GetInputByTypeOnly<FileInfo>(context)?.FullName ?? GetInputByTypeOnly<string>(context));
            Logger.LogDebug("Reading file: {FilePath}", fileName);

            SetOutput(context, File.ReadAllBytes(fileName));
            return Task.FromResult(true);
        }
    }
}
