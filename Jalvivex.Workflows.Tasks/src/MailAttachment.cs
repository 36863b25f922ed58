/*
 * One mail attachment: the name shown in the mail client, its content and its content type. Made
 * by CreateMailAttachmentTask and read by SendMailTask, which also turns the Attachments setting
 * (paths separated by ';', FileInfo, MailAttachment or a collection of these) into attachments
 * through ResolveMany.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jalvivex.Workflows.Tasks
{
    public class MailAttachment
    {
        private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            [".txt"] = "text/plain", [".htm"] = "text/html", [".html"] = "text/html", [".csv"] = "text/csv",
            [".xml"] = "application/xml", [".json"] = "application/json", [".pdf"] = "application/pdf",
            [".zip"] = "application/zip", [".png"] = "image/png", [".jpg"] = "image/jpeg",
            [".jpeg"] = "image/jpeg", [".gif"] = "image/gif"
        };

        public string FileName { get; set; }

        public byte[] Content { get; set; }

        public string ContentType { get; set; }

        public static MailAttachment FromBytes(byte[] content, string fileName, string contentType = null) =>
            new() { Content = content, FileName = fileName, ContentType = contentType };

        public static MailAttachment FromFile(string path, string contentType = null) =>
            FromBytes(File.ReadAllBytes(path), Path.GetFileName(path), contentType);

        /// <summary>
        /// The given content type, else the one the file extension stands for, else binary.
        /// </summary>
        public string GetEffectiveContentType() =>
            !string.IsNullOrWhiteSpace(ContentType) ? ContentType
            : ContentTypes.TryGetValue(Path.GetExtension(FileName ?? ""), out var type) ? type
            : "application/octet-stream";

        public static IEnumerable<MailAttachment> ResolveMany(object value) => value switch
        {
            null => Enumerable.Empty<MailAttachment>(),
            MailAttachment attachment => new[] { attachment },
            FileInfo file => new[] { FromFile(file.FullName) },
            string paths => paths.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(path => FromFile(path)),
            IEnumerable items => items.Cast<object>().SelectMany(ResolveMany).ToList(),
            _ => throw new ArgumentException($"Cannot attach a value of type {value.GetType()}.", nameof(value))
        };
    }
}
