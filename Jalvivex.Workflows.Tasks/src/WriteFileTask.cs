/*
 * Writes a byte array input to a file, either overwriting it or appending to it. The target path
 * comes from the FileName expression when one is set, otherwise from a FileInfo or string input.
 * Missing parent directories can be created first. FileName and the hidden Expression property
 * share the same base storage, so workflows saved under either name load into the same value.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Tasks;

using Microsoft.Extensions.Logging;

using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O", AddToBasicCollection = true, IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.WriteFile.png", ContentProperty = "FileName")]
    [WorkflowTaskInputDefinition(typeof(FileInfo), Description = "An optional FileInfo specifying the target file.", IsOptional = true)]
    [WorkflowTaskInputDefinition(typeof(string), Description = "The file path.", IsOptional = true)]
    [WorkflowTaskInputDefinition(typeof(byte[]), Description = "The file data to write.", IsDefault = true, IsRequired = true)]
    [Description("A task that writes a file")]
    public sealed class WriteFileTask : ExpressionWorkflowTaskBase
    {
        private bool _appendData;

        /// <summary>
        /// Starts as true, so missing directories are created unless this is turned off.
        /// </summary>
        private bool _autoCreateDictionary = true;

        public WriteFileTask()
        {
            Name = "Write File Task";
        }

        [Category("0 - Task Specific")]
        [DisplayName("File Name")]
        [Description("The filename to write. You can use previously defined variables here as well.")]
        public string FileName
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [System.Obsolete("Use FileName instead. Kept for loading legacy workflows.")]
        public new string Expression
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Follows the ShouldSerialize naming pattern that Json.NET and component-model designers
        /// honor, keeping the legacy Expression name out of saved output while FileName carries the
        /// value.
        /// </summary>
        public new bool ShouldSerializeExpression() => false;

        [Category("0 - Task Specific")]
        [DisplayName("Auto Create Directory")]
        [Description("If the directory does not exist, it will be created.")]
        public bool AutoCreateDictionary
        {
            get => _autoCreateDictionary;
            set => SetField(ref _autoCreateDictionary, value);
        }

        [Category("0 - Task Specific")]
        [DisplayName("Append Data")]
        [Description("Appends the data to an existing file or creates a new one.")]
        public bool AppendData
        {
            get => _appendData;
            set => SetField(ref _appendData, value);
        }

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // A non-blank FileName wins; otherwise a FileInfo input's full path is tried before a
            // plain string input.
            var fileName = !string.IsNullOrWhiteSpace(FileName)
                ? ResolveExpression<string>()
                : (GetInputByTypeOnly<FileInfo>(context)?.FullName ?? GetInputByTypeOnly<string>(context));

            Logger.LogDebug("Writing file: {FilePath}", fileName);
            // A bare name such as "out.bin" yields an empty directory, so nothing is created;
            // "logs/daily/out.bin" yields "logs/daily", and CreateDirectory builds each missing
            // level.
            var directory = Path.GetDirectoryName(fileName);
            if (AutoCreateDictionary && !string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var data = GetInput<byte[]>(context);
            if (AppendData)
            {
                // FileMode.Append creates the file if it is missing and writes after its existing
                // bytes.
                using (var fs = new FileStream(fileName, FileMode.Append))
                {
                    fs.Write(data, 0, data.Length);
                }

                return Task.FromResult(true);
            }
            
            // WriteAllBytes creates the file or replaces its whole content with exactly these
            // bytes.
            File.WriteAllBytes(fileName, data);

            return Task.FromResult(true);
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
