/*
 * Builds a MailMessage from the task settings and inputs and sends it over SMTP. DoAsync resolves
 * the sender, subject, body and recipients through the expression engine and gathers attachments
 * through CollectAttachments. For HTML bodies, it asks CreateHtmlViewWithLinkedResources to turn
 * embedded base64 data-URI images into inline linked resources. The SMTP client takes host, port
 * and SSL, plus either the default credentials or a user name, password and domain. The send is
 * synchronous, and the task reports true once it returns.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that sends an e-mail
    /// </summary>
    [WorkflowTaskCategory("Core", "Queue & Messaging", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Mail.png",
        ContentProperty = nameof(Recipient), AdditionalContentProperty = nameof(Body))]
    [WorkflowTaskInputDefinition(typeof(string), Description = "The mail body", IsDefault = true, IsOptional = true)]
    [WorkflowTaskInputDefinition(typeof(MailAttachment), Description = "An attachment to add (output of Create Mail Attachment Task)", IsOptional = true)]
    [WorkflowTaskInputDefinition(typeof(IEnumerable<MailAttachment>), Description = "A collection of attachments to add", IsOptional = true)]
    [DisplayName("A task that sends an e-mail")]
    public sealed class SendMailTask : ExpressionWorkflowTaskBase
    {
        #region Fields

        /// <summary>
        /// Matches src="data:image/...;base64,..." with either quote character. The backreference
        /// requires the closing quote to equal the opening one, the type group captures the image
        /// MIME type, and the data group may contain whitespace so that wrapped base64 still
        /// matches.
        /// </summary>
        private static readonly Regex DataUriImageRegex = new(
            @"src\s*=\s*([""'])data:(?<type>image/[a-zA-Z0-9.+-]+);base64,(?<data>[A-Za-z0-9+/=\s]+)\1",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Domain starts as the current user's domain and is used only when default credentials are
        /// turned off.
        /// </summary>
        private string _domain = Environment.UserDomainName;
        private bool _enableSsl = true;
        /// <summary>
        /// Port is kept as text so it can hold an expression; DoAsync resolves it to an int when
        /// the client is built, giving 587 by default.
        /// </summary>
        private string _port = "587";
        /// <summary>
        /// While default credentials are on, UserName, Password and Domain are ignored.
        /// </summary>
        private bool _useDefaultCredentials = true;

        private string _attachments;
        private string _bcc;
        private string _body;
        private string _displayName;
        private string _host;
        private bool _isHtml;
        private string _password;
        private string _sender;
        private string _subject;
        private string _userName;

        #endregion Fields

        #region Properties

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Sender")]
        [Description("The sender of the e-mail")]
        public string Sender
        {
            get => _sender;
            set => SetField(ref _sender, value);
        }

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Recipient")]
        [Description("The recipient of the e-mail")]
        public string Recipient
        {
            // Recipient lives in the inherited Expression, which DoAsync reads via
            // ResolveExpression.
            get => Expression;
            set => Expression = value;
        }

        /// <summary>
        /// Legacy alias for Recipient. Serialized under the old name so older workflows still load; hidden from the designer.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use Recipient instead. Kept for loading legacy workflows.")]
        public new string Expression
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// We never want to (de)serialize the base class's old Expression property.
        /// For Recipient is used instead.
        /// </summary>
        public bool ShouldSerializeExpression() => false;

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Recipient BCC")]
        [Description("The recipient BCC of the e-mail")]
        public string Bcc
        {
            get => _bcc;
            set => SetField(ref _bcc, value);
        }

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Display Name")]
        [Description("The display name of the sender")]
        public string DisplayName
        {
            get => _displayName;
            set => SetField(ref _displayName, value);
        }

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Domain")]
        [Description("The domain of the e-mail account")]
        public string Domain
        {
            get => _domain;
            set => SetField(ref _domain, value);
        }

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Password")]
        [Description("The password of the e-mail account.")]
        [PasswordPropertyText(true)]
        public string Password
        {
            get => _password;
            set => SetField(ref _password, value);
        }

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("User Name")]
        [Description("The user name of the e-mail account")]
        public string UserName
        {
            get => _userName;
            set => SetField(ref _userName, value);
        }

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Use Default Credentials")]
        [Description("Use the default credentials.")]
        public bool UseDefaultCredentials
        {
            get => _useDefaultCredentials;
            set => SetField(ref _useDefaultCredentials, value);
        }

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Enable SSL")]
        [Description("Enable SSL.")]
        public bool EnableSsl
        {
            get => _enableSsl;
            set => SetField(ref _enableSsl, value);
        }

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Host")]
        [Description("The host of the e-mail account")]
        public string Host
        {
            get => _host;
            set => SetField(ref _host, value);
        }

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Port")]
        [Description("The port of the e-mail account")]
        public string Port
        {
            get => _port;
            set => SetField(ref _port, value);
        }

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Subject")]
        [Description("The subject of the e-mail")]
        public string Subject
        {
            get => _subject;
            set => SetField(ref _subject, value);
        }

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Body")]
        [Description("The body of the e-mail")]
        public string Body
        {
            get => _body;
            set => SetField(ref _body, value);
        }

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Is HTML")]
        [Description("Whether the body should be sent as HTML (otherwise plain text).")]
        public bool IsHtml
        {
            get => _isHtml;
            set => SetField(ref _isHtml, value);
        }

        /// <inheritdoc cref="SendMailTask"/>
        [Category("0 - Task Specific")]
        [DisplayName("Attachments")]
        [Description("Optional. File path(s) separated by ';' (e.g. C:\\reports\\a.pdf;C:\\img\\b.png), or an expression returning a MailAttachment, a FileInfo, or a collection of these (e.g. =attachments). Use the Create Mail Attachment Task to attach in-memory byte[] content.")]
        public string Attachments
        {
            get => _attachments;
            set => SetField(ref _attachments, value);
        }

        #endregion Properties

        #region Constructors

        /// <inheritdoc />
        public SendMailTask() : base() => Name = "Send E-Mail Task";

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Every setting passes through Resolve, so each one may be a literal or an expression. The
        /// Body setting wins over the string input, which is used only when Body resolves to null.
        /// </summary>
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Get the body
            var body = Resolve<string>(Body) ?? GetInput<string>(context);

            // Get the recipient
            var to = ResolveExpression<string>(true)?.Split(new[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries);
            var bcc = Resolve<string>(Bcc)?.Split(new[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries);

            var attachments = CollectAttachments(context);

            // Create the mail message
            using var mail = new MailMessage
            {
                From = new MailAddress(Resolve<string>(Sender), Resolve<string>(DisplayName)),
                Subject = Resolve<string>(Subject),
                SubjectEncoding = Encoding.UTF8,
                Body = body,
                BodyEncoding = Encoding.UTF8,
                IsBodyHtml = IsHtml
            };

            // For HTML bodies: build an HTML alternate view with inline images (LinkedResources)
            if (IsHtml && !string.IsNullOrEmpty(body))
            {
                // An alternate view is built only when the HTML contains at least one decodable
                // data-URI image; otherwise the plain Body with IsBodyHtml stays in use.
                var altView = CreateHtmlViewWithLinkedResources(body);
                if (altView != null)
                {
                    // With Body cleared, the message carries the HTML only through the alternate
                    // view and its linked images.
                    mail.Body = null; // use AlternateView instead
                    mail.AlternateViews.Add(altView);
                }
            }

            // Add all the attachments (each owns an independently-readable / disposable stream)
            foreach (var mailAttachment in attachments)
            {
                // Each attachment gets its own MemoryStream over its Content bytes; disposing the
                // mail at the end of the using also disposes its attachments and their streams.
                mail.Attachments.Add(new Attachment(new MemoryStream(mailAttachment.Content), mailAttachment.FileName, mailAttachment.GetEffectiveContentType()));
            }

            // Add the recipient
            if (to != null)
            {
                foreach (var s in to)
                {
                    // MailAddressCollection.Add parses each entry and throws FormatException on an
                    // invalid address, which stops the task before anything is sent.
                    mail.To.Add(s);
                }
            }

            if (bcc != null)
            {
                foreach (var s in bcc)
                {
                    mail.Bcc.Add(s);
                }
            }

            // Create the SMTP client
            using var client = new SmtpClient
            {
                Port = Resolve<int>(Port),
                Host = Resolve<string>(Host),
                EnableSsl = EnableSsl,
                UseDefaultCredentials = UseDefaultCredentials
            };

            // The password is resolved only in this branch, and its characters are copied into a
            // SecureString that NetworkCredential receives together with the resolved user name
            // and domain.
            if (!UseDefaultCredentials)
            {
                var passwordStr = Resolve<string>(Password);
                var securedPassword = new SecureString();
                foreach (var c in passwordStr)
                {
                    securedPassword.AppendChar(c);
                }
                client.Credentials = new NetworkCredential(Resolve<string>(UserName), securedPassword, Resolve<string>(Domain));
            }

            // Send the mail
            client.Send(mail);

            // Reached only after SmtpClient.Send returns; Send blocks and throws on failure, so
            // true is reported only for a completed send.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Rewrites each data-URI image source to a cid: reference and collects the decoded bytes
        /// as LinkedResources, returning null when no image was converted.
        /// </summary>
        private static AlternateView? CreateHtmlViewWithLinkedResources(string html)
        {
            var resources = new List<LinkedResource>();
            var sanitizedHtml = DataUriImageRegex.Replace(html, match =>
            {
                byte[] bytes;
                try
                {
                    // Whitespace inside the payload is stripped first, because the regex allows
                    // line breaks in it; a payload that still fails to decode keeps its original
                    // markup.
                    bytes = Convert.FromBase64String(Regex.Replace(match.Groups["data"].Value, @"\s+", string.Empty));
                }
                catch (FormatException)
                {
                    return match.Value; // leave an unparseable payload untouched
                }

                // The id joins the running index with a GUID in N format (32 hex digits), for
                // example img0_ followed by those digits, so that ids stay unique within the
                // message.
                var contentId = $"img{resources.Count}_{Guid.NewGuid():N}";
                var linkedResource = new LinkedResource(new MemoryStream(bytes), new ContentType(match.Groups["type"].Value))
                {
                    ContentId = contentId,
                    TransferEncoding = TransferEncoding.Base64
                };
                // The replacement turns src='data:image/png;base64,...' into src='cid:img0_...',
                // matching the ContentId of the resource just added and keeping the original quote
                // character.
                resources.Add(linkedResource);

                // Reuse the quote character the original data URI used (inside the match itself)
                return $"src={match.Groups[1].Value}cid:{contentId}{match.Groups[1].Value}";
            });

            // Only build an alternate view when there is at least one image
            if (resources.Count == 0)
            {
                return null;
            }

            // The view carries the rewritten HTML as UTF-8 text/html, and each resource's
            // ContentId lets the mail client resolve the cid references.
            var view = AlternateView.CreateAlternateViewFromString(sanitizedHtml, Encoding.UTF8, "text/html");
            foreach (var resource in resources)
            {
                view.LinkedResources.Add(resource);
            }
            return view;
        }

        /// <summary>
        /// Gathers attachments from three sources in a fixed order: the Attachments expression, a
        /// single MailAttachment input, and a collection input. Nothing removes duplicates, so an
        /// item supplied twice is attached twice.
        /// </summary>
        private List<MailAttachment> CollectAttachments(IWorkflowDataContext context)
        {
            var result = new List<MailAttachment>();

            // (a) file path(s) / FileInfo / MailAttachment / IEnumerable from the Attachments expression
            if (!string.IsNullOrWhiteSpace(Attachments))
            {
                // Resolve evaluates the setting, and MailAttachment.ResolveMany turns whatever it
                // yields into attachment objects.
                result.AddRange(MailAttachment.ResolveMany(Resolve(Attachments)));
            }

            // (b) a single MailAttachment (from Create Mail Attachment Task)
            var single = GetInputByTypeOnly<MailAttachment>(context);
            // A missing input adds nothing, so an empty list is a valid result and the mail is
            // sent without attachments.
            if (single != null)
            {
                result.Add(single);
            }

            // (c) a collection of MailAttachments
            var multiple = GetInputByTypeOnly<IEnumerable<MailAttachment>>(context);
            if (multiple != null)
            {
                result.AddRange(multiple);
            }

            return result;
        }

        /// <inheritdoc />
        protected override Task<bool> DoSetupAsync() => Task.FromResult(true);

        /// <inheritdoc />
        protected override Task<bool> DoTearDownAsync() => Task.FromResult(true);

        #endregion Methods
    }
}
