/*
 * Downloads the content of a URL into memory and emits it as a byte array. DoAsync first picks the
 * URL and then builds one GET request. The request can carry HTTP Basic credentials and headers
 * merged from the Headers property and an HttpCustomHeaders input. It is sent with a new
 * HttpClient that is disposed after the run. A non-success status code throws, and no output is
 * produced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O", 
        ContentProperty = nameof(Url))]
    [WorkflowTaskInputDefinition(typeof(Uri), Description = "The URI to download from", IsOptional = true)]
    [WorkflowTaskInputDefinition(typeof(string), Description="The URL to download from", IsDefault = true, IsOptional = true)]
    [WorkflowTaskInputDefinition(typeof(HttpCustomHeaders), Description = "Http headers to add to the request.", IsOptional = true)]
    [WorkflowTaskOutputDefinition(typeof(byte[]), Description = "Emits the downloaded content as byte[]", IsDefault = true)]
    [Description("Downloads the content of a URL / URI and emits it as a byte array.")]
    public sealed class DownloadFileTask : WorkflowTaskBase
    {
        /// <summary>
        /// Starts as an empty dictionary, so a task with no configured headers still has a
        /// collection to copy in DoAsync.
        /// </summary>
        private Dictionary<string, string[]> _headers = new Dictionary<string, string[]>();
        private string _password;
        private string _url;
        private string _userName;
        /// <summary>
        /// A default of 100 seconds. DoAsync applies the value only when it is above zero.
        /// </summary>
        private int _timeoutSeconds = 100;

        [Category("0 - Task Specific")]
        [DisplayName("URL")]
        [Description("The URL / URI to download the content from. You can use previously defined variables here as well.")]
        public string Url
        {
            get => _url;
            set => SetField(ref _url, value);
        }

        [Category("0 - Task Specific")]
        [DisplayName("Headers")]
        [Description("The headers to include in the request")]
        public Dictionary<string, string[]> Headers
        {
            get => _headers;
            set => SetField(ref _headers, value);
        }

        [Category("0 - Task Specific")]
        [DisplayName("User Name")]
        [Description("The user name for HTTP Basic authentication. Leave empty to send the request without Basic authentication.")]
        public string UserName
        {
            get => _userName;
            set => SetField(ref _userName, value);
        }

        [Category("0 - Task Specific")]
        [DisplayName("Password")]
        [Description("The password for HTTP Basic authentication.")]
        [PasswordPropertyText(true)]
        public string Password
        {
            get => _password;
            set => SetField(ref _password, value);
        }

        [Category("0 - Task Specific")]
        [DisplayName("Timeout (seconds)")]
        [Description("The timeout in seconds for the download request")]
        public int TimeoutSeconds
        {
            get => _timeoutSeconds;
            set => SetField(ref _timeoutSeconds, value);
        }

        public DownloadFileTask()
        {
            Name = "Download File Task";
        }

        protected override async Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // A non-blank Url property always wins and is resolved. Otherwise the Uri input is
            // used, then the string input.
            string resolvedUrl = string.IsNullOrWhiteSpace(Url)
                ? (GetInputByTypeOnly<Uri>(context)?.ToString()) ?? GetInputByTypeOnly<string>(context)
                : Resolve<string>(Url, true, true);
            var url = resolvedUrl;

            // Covers null, empty and whitespace results from every source, so HttpRequestMessage
            // never receives a blank URL.
            if (string.IsNullOrWhiteSpace(url))
                throw new InvalidOperationException("No URL / URI specified to download from.");

            var headersFromContext = GetInputByTypeOnly<HttpCustomHeaders>(context)?.Headers;

            using (var client = new HttpClient())
            {
                // A value of zero or less keeps HttpClient's own default timeout, which is also
                // 100 seconds.
                if (TimeoutSeconds > 0) client.Timeout = TimeSpan.FromSeconds(TimeoutSeconds);

                var request = new HttpRequestMessage(HttpMethod.Get, url);

                var userName = Resolve<string>(UserName, true, true);
                // Basic authentication is added only when the resolved user name is non-empty; a
                // password alone sends no Authorization header.
                if (!string.IsNullOrEmpty(userName))
                {
                    var password = Resolve<string>(Password, true, true) ?? string.Empty;
                    // The token is base64 of "user:password" in UTF-8, e.g. user "user" with
                    // password "pw" gives "dXNlcjpwdw==". A null password becomes "user:".
                    var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userName}:{password}"));
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
                }

                // The property is copied into a new dictionary, so merging input headers never
                // changes the configured Headers. Keys are compared case-sensitively.
                var headers = Headers.ToDictionary(x => x.Key, x => x.Value);
                if (headersFromContext != null)
                    foreach (var item in headersFromContext)
                        headers[item.Key] = item.Value;

                foreach (var header in headers)
                {
                    // A header whose value array is null is skipped rather than sent empty.
                    if (header.Value == null)
                        continue;

                    foreach (var value in header.Value)
                    {
                        // Each array entry is added as a separate value of the same header.
                        // HttpRequestHeaders.Add throws for content headers such as Content-Type.
                        request.Headers.Add(header.Key, value);
                    }
                }

                Logger.LogDebug("Downloading content from: {Url}", url);

                // ResponseHeadersRead returns once headers arrive, so the status can be checked
                // before the body is read. The workflow's CancellationToken can abort the request.
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, CancellationToken))
                {
                    response.EnsureSuccessStatusCode();

                    // The whole body is buffered into one array, so its size is limited only by
                    // available memory.
                    var result = await response.Content.ReadAsByteArrayAsync();
                    Logger.LogDebug("Downloaded {Length} bytes from: {Url}", result.Length, url);
                    SetOutput(context, result);
                }
            }

            return true;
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
