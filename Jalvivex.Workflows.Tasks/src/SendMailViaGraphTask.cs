/*
 * Sends one e-mail through the Microsoft Graph sendMail endpoint from a configured mailbox, using
 * an app-only token from the OAuth2 client-credentials grant. DoAsync resolves the configured
 * values and splits the recipient strings on ';' and ','. It then gets a token from
 * AcquireAccessTokenAsync, builds a payload of nested dictionaries whose keys follow the Graph
 * message shape, and posts it with that token as a Bearer header. Both HTTP calls go through one
 * static HttpClient shared by every instance. No token is kept between runs, and a non-success
 * status from either endpoint becomes an InvalidOperationException carrying the status and the
 * response body.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

using Newtonsoft.Json;

namespace Jalvivex.Workflows.Tasks;

[WorkflowTaskCategory("Core", "Queue & Messaging", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Mail.png", ContentProperty = nameof(Recipient), AdditionalContentProperty = nameof(Body))]
[WorkflowTaskInputDefinition(typeof(string), Description = "The mail body", IsDefault = true, IsOptional = true)]
[DisplayName("A task that sends an e-mail via Microsoft Graph (Outlook / Exchange Online)")]
public sealed class SendMailViaGraphTask : ExpressionWorkflowTaskBase
{
    /// <summary>
    /// Static, so the token request and the sendMail request of every instance share one client
    /// instead of creating one per call.
    /// </summary>
    private static readonly HttpClient HttpClient = new HttpClient();
    private string _tenantId;
    private string _clientId;
    private string _clientSecret;
    private string _sender;
    private string _cc;
    private string _bcc;
    private string _subject;
    private string _body;
    /// <summary>
    /// HTML bodies and saving to Sent Items are on unless a workflow turns them off.
    /// </summary>
    private bool _isHtml = true;
    private bool _saveToSentItems = true;

    [Category("0 - Task Specific"), DisplayName("Tenant Id"), Description("The Entra ID (Azure AD) tenant id")]
    public string TenantId { get => _tenantId; set => SetField(ref _tenantId, value); }

    [Category("0 - Task Specific"), DisplayName("Client Id"), Description("The application (client) id of the registered Entra ID app")]
    public string ClientId { get => _clientId; set => SetField(ref _clientId, value); }

    [Category("0 - Task Specific"), DisplayName("Client Secret"), Description("The client secret of the registered Entra ID app"), PasswordPropertyText(true)]
    public string ClientSecret { get => _clientSecret; set => SetField(ref _clientSecret, value); }

    [Category("0 - Task Specific"), DisplayName("Sender (UPN or User Id)"), Description("The mailbox to send from (user principal name or object id)")]
    public string Sender { get => _sender; set => SetField(ref _sender, value); }

    /// <summary>
    /// Recipient reads and writes the base Expression storage, which is why DoAsync reads the
    /// recipients through ResolveExpression rather than Resolve.
    /// </summary>
    [Category("0 - Task Specific"), DisplayName("Recipient"), Description("The recipient(s) of the e-mail (separated by ';' or ',')")]
    public string Recipient { get => Expression; set => Expression = value; }

    // Kept for backwards compatibility with workflows that still bind to "Expression"
    [Browsable(false), EditorBrowsable(EditorBrowsableState.Never), Obsolete("Use Recipient instead. Kept for loading legacy workflows.")]
    public new string Expression { get => base.Expression; set => base.Expression = value; }

    /// <summary>
    /// By the ShouldSerializeX naming convention, serializers that honour it skip Expression; its
    /// value still travels under Recipient, which shares the same storage.
    /// </summary>
    public new bool ShouldSerializeExpression() => false;

    [Category("0 - Task Specific"), DisplayName("Recipient CC"), Description("The recipient(s) CC (separated by ';' or ',')")]
    public string Cc { get => _cc; set => SetField(ref _cc, value); }

    [Category("0 - Task Specific"), DisplayName("Recipient BCC"), Description("The recipient(s) BCC (separated by ';' or ',')")]
    public string Bcc { get => _bcc; set => SetField(ref _bcc, value); }

    [Category("0 - Task Specific"), DisplayName("Subject"), Description("The subject of the e-mail")]
    public string Subject { get => _subject; set => SetField(ref _subject, value); }

    [Category("0 - Task Specific"), DisplayName("Body"), Description("The body of the e-mail")]
    public string Body { get => _body; set => SetField(ref _body, value); }

    [Category("0 - Task Specific"), DisplayName("Is HTML"), Description("Whether the body should be sent as HTML (otherwise plain text).")]
    public bool IsHtml { get => _isHtml; set => SetField(ref _isHtml, value); }

    [Category("0 - Task Specific"), DisplayName("Save To Sent Items"), Description("Whether the message should be saved to the sender's Sent Items folder.")]
    public bool SaveToSentItems { get => _saveToSentItems; set => SetField(ref _saveToSentItems, value); }

    public SendMailViaGraphTask()
    {
        Name = "Send E-Mail via Graph Task";
    }

    protected override async Task<bool> DoAsync(IWorkflowDataContext context)
    {
        // The Body property wins; the workflow input is used as the text only when Body resolves
        // to null.
        var mailText = Resolve<string>(Body) ?? GetInput<string>(context);
        var sender = Resolve<string>(Sender);
        var tenantId = Resolve<string>(TenantId);
        var clientId = Resolve<string>(ClientId);
        var clientSecret = Resolve<string>(ClientSecret);

        var recipients = ResolveExpression<string>()?.Split(new[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries);
        var recipientsCc = Resolve<string>(Cc)?.Split(new[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries);
        var recipientsBcc = Resolve<string>(Bcc)?.Split(new[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries);

        // The token is fetched before the message is built, so a blank TenantId, ClientId or
        // ClientSecret fails before any mail request is made.
        var accessToken = await AcquireAccessTokenAsync(tenantId, clientId, clientSecret).ConfigureAwait(false);

        // Json.NET writes dictionary keys unchanged as JSON property names, so these keys must
        // match Graph's message fields exactly; toRecipients is always present, possibly as an
        // empty array.
        var message = new Dictionary<string, object>
        {
            ["subject"] = Resolve<string>(Subject) ?? string.Empty,
            ["body"] = new Dictionary<string, object>
            {
                ["contentType"] = IsHtml ? "HTML" : "Text",
                ["content"] = mailText ?? string.Empty
            },
            ["toRecipients"] = ToRecipientList(recipients)
        };

        // The cc key is added only when splitting left at least one piece; a whitespace-only piece
        // such as " " still passes this check and becomes an empty list in ToRecipientList.
        if (recipientsCc != null && recipientsCc.Length > 0)
            message["ccRecipients"] = ToRecipientList(recipientsCc);

        if (recipientsBcc != null && recipientsBcc.Length > 0)
            message["bccRecipients"] = ToRecipientList(recipientsBcc);

        // saveToSentItems sits beside message at the top level of the request body, not inside the
        // message.
        var payload = new Dictionary<string, object>
        {
            ["message"] = message,
            ["saveToSentItems"] = SaveToSentItems
        };

        var json = JsonConvert.SerializeObject(payload);
        var endpoint = $"https://graph.microsoft.com/v1.0/users/{Uri.EscapeDataString(sender)}/sendMail";

        using (var request = new HttpRequestMessage(HttpMethod.Post, endpoint))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            using (var response = await HttpClient.SendAsync(request).ConfigureAwait(false))
            {
                // On success the response body is never read; on failure it is read so that
                // Graph's error text ends up in the exception.
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new InvalidOperationException($"Microsoft Graph sendMail failed ({(int)response.StatusCode} {response.ReasonPhrase}): {error}");
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Turns address strings into Graph recipient objects of the form
    /// {"emailAddress":{"address":...}}, trimming each one and skipping nulls and blanks. A null
    /// array gives an empty list, never null, so the recipient keys always serialize as JSON
    /// arrays.
    /// </summary>
    private static List<Dictionary<string, object>> ToRecipientList(string[] addresses)
    {
        var list = new List<Dictionary<string, object>>();
        if (addresses == null)
            return list;

        foreach (var address in addresses)
        {
            var trimmed = address?.Trim();
            if (string.IsNullOrEmpty(trimmed))
                continue;

            list.Add(new Dictionary<string, object>
            {
                ["emailAddress"] = new Dictionary<string, object>
                {
                    ["address"] = trimmed
                }
            });
        }

        return list;
    }

    /// <summary>
    /// Checks that all three values are non-blank before any network call, then posts them
    /// form-encoded to the tenant's v2.0 token endpoint with the ".default" Graph scope and returns
    /// the access_token field of the reply.
    /// </summary>
    private static async Task<string> AcquireAccessTokenAsync(string tenantId, string clientId, string clientSecret)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new InvalidOperationException("TenantId must be set to acquire a Microsoft Graph access token.");
        if (string.IsNullOrWhiteSpace(clientId))
            throw new InvalidOperationException("ClientId must be set to acquire a Microsoft Graph access token.");
        if (string.IsNullOrWhiteSpace(clientSecret))
            throw new InvalidOperationException("ClientSecret must be set to acquire a Microsoft Graph access token.");

        var tokenEndpoint = $"https://login.microsoftonline.com/{Uri.EscapeDataString(tenantId)}/oauth2/v2.0/token";

        // FormUrlEncodedContent percent-encodes each value, so characters such as '&' or '+' in
        // the secret cannot break the form.
        var content = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("client_id", clientId),
            new KeyValuePair<string, string>("client_secret", clientSecret),
            new KeyValuePair<string, string>("scope", "https://graph.microsoft.com/.default"),
            new KeyValuePair<string, string>("grant_type", "client_credentials")
        });

        using (var response = await HttpClient.PostAsync(tokenEndpoint, content).ConfigureAwait(false))
        {
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // The body is read before the status check so the failure message can include the
            // token endpoint's error text.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Failed to acquire Microsoft Graph access token ({(int)response.StatusCode} {response.ReasonPhrase}): {json}");

            // Only AccessToken is used here; TokenType and ExpiresIn are mapped but never read.
            var token = JsonConvert.DeserializeObject<TokenResponse>(json);
            if (token == null || string.IsNullOrEmpty(token.AccessToken))
                throw new InvalidOperationException("Microsoft Graph token response did not contain an access_token.");

            return token.AccessToken;
        }
    }

    /// <summary>
    /// Setup and teardown have no work to do and always report success.
    /// </summary>
    protected override Task<bool> DoSetupAsync()
    {
        return Task.FromResult(true);
    }

    protected override Task<bool> DoTearDownAsync()
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// Maps the snake_case fields of the token endpoint's JSON reply onto properties.
    /// </summary>
    private sealed class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
