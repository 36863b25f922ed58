/*
 * Builds a MailAttachment from either in-memory content or a file path and emits it as the task
 * output. At run time DoAsync resolves File Name and Content Type, then asks GetContent for bytes
 * from the Content property. If GetContent has none, it takes the byte[] input instead. With
 * bytes, File Name only supplies the displayed name; without them, File Name is the file to
 * attach. File Name is required in both cases.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core", "Queue & Messaging",
        ContentProperty = nameof(FileName),
        IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Mail.png")]
    [WorkflowTaskInputDefinition(typeof(byte[]), Description = "The attachment content (e.g. output of Read File Task)", IsDefault = true, IsOptional = true)]
    [WorkflowTaskOutputDefinition(typeof(MailAttachment), Description = "Emits the MailAttachment", IsDefault = true)]
    [DisplayName("A task that creates an e-mail attachment from a file or from binary content")]
    [Description(
        "Creates a MailAttachment (file name + content + content type) that can be passed to the Send E-Mail Task. Either point File Name to an existing file, or provide the content via the Content property / byte[] input and use File Name as the name shown in the mail client.")]
    public sealed class CreateMailAttachmentTask : ExpressionWorkflowTaskBase
    {
        /// <summary>
        /// Holds the unresolved Content text as entered; it is only resolved, and turned into
        /// bytes, when GetContent runs.
        /// </summary>
        private string _content;
        private string _contentType;

        [Category("0 - Task Specific")]
        [DisplayName("File Name")]
        [Description("Path of the file to attach, or - when Content / input is provided - the file name shown in the mail client (e.g. report.pdf).")]
        public string FileName
        {
            // File Name is stored in the inherited expression, so the ResolveExpression call in
            // DoAsync is what reads and resolves this value.
            get => Expression;
            set => Expression = value;
        }

        // legacy 'Expression' property still deserializable for old workflow definitions,
        // but never persisted or shown in the designer grid
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use FileName instead. Kept for loading legacy workflows.")]
        public new string Expression
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Json.NET and the component model both honour the ShouldSerialize&lt;Name&gt; convention,
        /// so returning false skips Expression; the same value is still written through FileName,
        /// which reads the same base property.
        /// </summary>
        public bool ShouldSerializeExpression()
        {
            return false;
        }

        [Category("0 - Task Specific")]
        [DisplayName("Content")]
        [Description(
            "Optional. The attachment content as byte[] (e.g. =myBytes) or text. When empty, the byte[] input is used; when there is no input either, the file at File Name is read.")]
        public string Content
        {
            get => _content;
            set => SetField(ref _content, value);
        }

        [Category("0 - Task Specific")]
        [DisplayName("Content Type")]
        [Description("Optional MIME type (e.g. application/pdf, image/png). When empty, it is derived from the file name extension.")]
        public string ContentType
        {
            get => _contentType;
            set => SetField(ref _contentType, value);
        }

        public CreateMailAttachmentTask()
        {
            Name = "Create Mail Attachment Task";
        }

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Resolved before the branch because both modes need it: as the display name when
            // bytes exist, as the path to read otherwise.
            var fileName = ResolveExpression<string>(true);
            var contentType = Resolve<string>(ContentType, true, true);

            // content property > typed input (byte[]) > null (file mode)
            var content = GetContent() ?? GetInputByTypeOnly<byte[]>(context);

            MailAttachment attachment;
            if (content != null)
            {
                if (string.IsNullOrWhiteSpace(fileName))
                    throw new InvalidOperationException(
                        "File Name is required when the attachment content is provided via Content or input.");

                // Only the last path segment is kept as the attachment name, e.g.
                // "C:\out\report.pdf" becomes "report.pdf", so a full path given in File Name
                // never shows up in the mail client.
                attachment = MailAttachment.FromBytes(content, Path.GetFileName(fileName), contentType);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(fileName))
                    throw new InvalidOperationException(
                        "Either provide a file path in File Name or supply the content via Content / input.");

                // File mode: reached only when neither Content nor the byte[] input produced
                // bytes, so File Name is passed on whole as the path to attach.
                attachment = MailAttachment.FromFile(fileName, contentType);
            }

            SetOutput(context, attachment);
            return Task.FromResult(true);
        }

        private byte[] GetContent()
        {
            // Blank or whitespace-only Content returns null without resolving, which lets DoAsync
            // fall back to the byte[] input.
            if (string.IsNullOrWhiteSpace(Content))
                return null;

            var value = Resolve(Content, false, true);

            switch (value)
            {
                case null:
                    return null;

                case byte[] bytes:
                    return bytes;

                // Text is encoded as UTF-8 without a byte order mark, e.g. "hi" becomes the two
                // bytes 0x68 0x69.
                case string text:
                    return Encoding.UTF8.GetBytes(text);

                // Any other resolved type, such as a number or a stream, stops the task here
                // instead of being converted silently.
                default:
                    throw new InvalidOperationException(
                        $"Content must resolve to byte[] or string, but was '{value.GetType().FullName}'.");
            }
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
