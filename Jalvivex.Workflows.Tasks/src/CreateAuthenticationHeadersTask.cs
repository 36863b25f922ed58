/*
 * Obtains an access token from an OpenID Connect provider and emits it as an Authorization header.
 * DoAsync first reads the provider's discovery document at the Authority address and takes the
 * token_endpoint from it. It then posts a form with the client ID, client secret, grant type and
 * scopes to that endpoint. The access_token from the JSON reply becomes a Bearer value in a new
 * HttpCustomHeaders object, which is the default output. Every string setting passes through the
 * expression resolver, so values can come from workflow variables.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json.Nodes;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks;

[WorkflowTaskCategory("Core Extensions", "FileSystem I/O")]
[WorkflowTaskOutputDefinition(typeof(HttpCustomHeaders), Description = "Emits the HttpCustomHeaders", IsDefault = true)]
public class CreateAuthenticationHeadersTask : ExpressionWorkflowTaskBase
{
    [Category("0 - Task Specific"), DisplayName("Authority"), Description("The authority URL to send the GET request to")]
    public string Authority
    {
        get => Expression; 
        set => Expression = value; 
    }

    /// <summary>
    /// Legacy alias for <see cref="Authority"/>. Kept so workflows serialized with the
    /// old "Expression" property name still load. Should not be set in code.
    /// </summary>
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("Use Authority instead. Kept for loading legacy workflows.")]
    public new string Expression
    {
        get => base.Expression;
        set => base.Expression = value;
    }

    /// <summary>
    /// Prevents the serializer from emitting the legacy <c>Expression</c> alias when
    /// saving.
    /// </summary>
    /// <returns>Always <c>false</c>.</returns>
    public bool ShouldSerializeExpression() => false;

    [Category("0 - Task Specific")]
    [DisplayName("Client ID")]
    [Description("The client ID to use for authentication")]
    public string ClientId { get => _clientId; set => SetField(ref _clientId, value); }
    /// <summary>
    /// ClientId, ClientSecret and Scopes start unset and are resolved only when DoAsync builds the
    /// token request.
    /// </summary>
    private string _clientId = default!;
    
    [Category("0 - Task Specific")]
    [DisplayName("Client Secret")]
    [Description("The client secret to use for authentication")]
    public string ClientSecret { get => _clientSecret; set => SetField(ref _clientSecret, value); }
    private string _clientSecret = default!;
    
    [Category("0 - Task Specific")]
    [DisplayName("Scopes")]
    [Description("The scopes to request for the access token")]
    public string Scopes { get => _scopes; set => SetField(ref _scopes, value); }
    private string _scopes = default!;
    
    [Category("0 - Task Specific")]
    [DisplayName("Grant Type")]
    [Description("The grant type to use for authentication")]
    public string GrantType { get => _grantType; set => SetField(ref _grantType, value); }
    /// <summary>
    /// client_credentials asks the provider for a token issued to the client itself, using the
    /// client ID and secret without any user sign-in.
    /// </summary>
    private string _grantType = "client_credentials";

    public CreateAuthenticationHeadersTask()
    {
        Name = "Create Authentication Headers Task";
    }

    /// <inheritdoc />
    protected override async Task<bool> DoAsync(IWorkflowDataContext context)
    {
        // Created up front, so an object is emitted even when no token is obtained.
        HttpCustomHeaders httpCustomHeader = new HttpCustomHeaders();
        
        // A new HttpClient is created for each run and disposed when DoAsync ends, so no
        // connection state is shared between runs.
        using var httpClient = new HttpClient();
        // The resolved Authority must be an absolute URI, otherwise the Uri constructor throws
        // UriFormatException.
        var authority = ResolveExpression<string>();
        httpClient.BaseAddress = new Uri(authority.EndsWith("/") ? authority : authority + "/");
        
        // The path is relative to the Authority, so an Authority of host plus '/tenant' is queried
        // at host plus '/tenant/.well-known/openid-configuration'.
        var oidResponse = new HttpRequestMessage(HttpMethod.Get, ".well-known/openid-configuration");
        var oidResult = await httpClient.SendAsync(oidResponse, CancellationToken);
        
        // A non-success status from discovery throws HttpRequestException before any credentials
        // are sent.
        oidResult.EnsureSuccessStatusCode();
        
        // Invalid JSON throws JsonException here; JsonNode.Parse returns null only for a document
        // that is the JSON literal null.
        var oidParsedJson = JsonNode.Parse(await oidResult.Content.ReadAsStringAsync());

        // If discovery parsed to null, no token is requested and the empty header object is
        // emitted without an Authorization entry.
        if (oidParsedJson != null)
        {
            var endpoint = oidParsedJson["token_endpoint"]?.ToString();

            // A discovery document gives token_endpoint as an absolute URL, so it takes the place
            // of BaseAddress for this request.
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, endpoint);
            // After clearing, Accept is the only request header set here. FormUrlEncodedContent
            // supplies its own application/x-www-form-urlencoded Content-Type.
            requestMessage.Headers.Clear();
            requestMessage.Headers.Add("Accept", "application/json");
            
            // A null Scopes is sent as an empty scope value rather than omitted. Several scopes go
            // in one space-separated string, as OAuth 2.0 expects.
            var scopes = Resolve<string>(Scopes) ?? string.Empty;
            
            var requestBody = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("client_id", Resolve<string>(ClientId)),
                new KeyValuePair<string, string>("client_secret", Resolve<string>(ClientSecret)),
                new KeyValuePair<string, string>("grant_type", Resolve<string>(GrantType)),
                new KeyValuePair<string, string>("scope", scopes),
            });
            
            requestMessage.Content = requestBody;

            // The same client and CancellationToken are used, so cancelling the workflow also
            // stops the token request.
            var tokenResponse = await httpClient.SendAsync(requestMessage, CancellationToken);
            tokenResponse.EnsureSuccessStatusCode();
            var tokenParsedJson = JsonNode.Parse(await tokenResponse.Content.ReadAsStringAsync());
            
            if (tokenParsedJson != null)
            {
                var jsonToken = tokenParsedJson["access_token"]?.ToString();
                if (string.IsNullOrEmpty(jsonToken))
                {
                    Logger.LogError("Token response contains no access_token.");
                    throw new Exception("Token response contains no access_token.");
                }
                // The value is a one-element array holding 'Bearer', a space and the token text,
                // stored under the Authorization key.
                httpCustomHeader.Headers["Authorization"] = new[] { $"Bearer {jsonToken}" };
            }
            else
            {
                // The error is logged before the exception is thrown, so the log records it even
                // if the exception is caught elsewhere.
                Logger.LogError("Failed to parse token response.");
                throw new Exception("Failed to parse token response.");
            }
        }
        
        
        // The header object becomes this task's default output.
        SetOutput(context, httpCustomHeader, appendAsArrayIfNotExists: true);
        
        return true;
    }

    /// <inheritdoc />
    protected override Task<bool> DoSetupAsync() => Task.FromResult(true);

    /// <inheritdoc />
    protected override Task<bool> DoTearDownAsync() => Task.FromResult(true);
}
