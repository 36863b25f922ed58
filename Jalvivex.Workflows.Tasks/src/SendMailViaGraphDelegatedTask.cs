/*
 * Sends one e-mail through Microsoft Graph as the signed-in user, posting to the /me/sendMail
 * endpoint with a token that MSAL obtains for a public client app. AcquireAccessTokenAsync first
 * tries a silent token for the first cached account. If that fails, it falls back to the
 * device-code flow, which writes the verification URL and code to the log and console and can open
 * a browser. The MSAL token cache is stored in a file, so after one sign-in later runs can usually
 * get a token without the user. A static semaphore lets only one instance in the process acquire a
 * token at a time, and message building, posting and error handling match the app-only variant.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;

using Newtonsoft.Json;

namespace Jalvivex.Workflows.Tasks;

[WorkflowTaskCategory("Core", "Queue & Messaging", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Mail.png", ContentProperty = nameof(Recipient), AdditionalContentProperty = nameof(Body))]
[WorkflowTaskInputDefinition(typeof(string), Description = "The mail body", IsDefault = true, IsOptional = true)]
[DisplayName("A task that sends an e-mail via Microsoft Graph using a delegated user login (works with outlook.com / hotmail.com / live.com and Microsoft 365 user accounts).")]
public sealed class SendMailViaGraphDelegatedTask : ExpressionWorkflowTaskBase
{
    /// <summary>
    /// DoAsync falls back to this authority whenever the Authority property is blank.
    /// </summary>
    private const string DefaultAuthority = "https://login.microsoftonline.com/consumers";
    private const string GraphSendMailEndpoint = "https://graph.microsoft.com/v1.0/me/sendMail";

    /// <summary>
    /// The same scope list is used for both silent and device-code acquisition, so a token cached
    /// by one path serves the other.
    /// </summary>
    private static readonly string[] DefaultScopes = { "Mail.Send" };
    private static readonly HttpClient HttpClient = new HttpClient();
    /// <summary>
    /// A single-slot semaphore: only one caller in the process runs token acquisition at a time, so
    /// concurrent runs cannot show two device-code prompts or load and save the cache file at the
    /// same moment.
    /// </summary>
    private static readonly SemaphoreSlim AuthLock = new SemaphoreSlim(1, 1);

    private string _clientId;
    private string _authority = DefaultAuthority;
    private string _redirectUri = "http://localhost";
    private string _bcc;
    private string _cc;
    private string _subject;
    private string _body;
    private string _tokenCachePath;
    private bool _isHtml = true;
    private bool _saveToSentItems = true;
    private bool _openBrowserAutomatically = true;
    /// <summary>
    /// 300 seconds gives the user five minutes to finish sign-in; BuildDeviceCodeCancellationToken
    /// treats 0 or less as no limit.
    /// </summary>
    private int _deviceCodeTimeoutSeconds = 300;
    private CancellationTokenSource _deviceCodeCts;

    [Category("0 - Task Specific"), DisplayName("Client Id"), Description("The application (client) id of the registered Entra ID app. Must allow personal Microsoft accounts and public client flows")]
    public string ClientId { get => _clientId; set => SetField(ref _clientId, value); }

    [Category("0 - Task Specific"), DisplayName("Authority"), Description("The MSAL authority. Use 'https://login.microsoftonline.com/consumers' for outlook.com/hotmail.com, 'https://login.microsoftonline.com/common' for both consumer and work accounts, or a tenant id for a single Microsoft 365 tenant")]
    public string Authority { get => _authority; set => SetField(ref _authority, value); }

    [Category("0 - Task Specific"), DisplayName("Redirect URI"), Description("Redirect URI configured on the public client. 'http://localhost' is recommended for desktop scenarios")]
    public string RedirectUri { get => _redirectUri; set => SetField(ref _redirectUri, value); }

    [Category("0 - Task Specific"), DisplayName("Token Cache File"), Description("Optional path to a file in which the MSAL token cache is persisted between runs. If empty, a file under %LOCALAPPDATA%\\Jalvivex.Workflows\\msal_cache.bin is used")]
    public string TokenCachePath { get => _tokenCachePath; set => SetField(ref _tokenCachePath, value); }

    [Category("0 - Task Specific"), DisplayName("Recipient"), Description("The recipient(s) of the e-mail (separated by ';' or ',')")]
    public string Recipient { get => Expression; set => Expression = value; }

    // Kept for backwards compatibility with workflows that still bind to "Expression"
    [Browsable(false), EditorBrowsable(EditorBrowsableState.Never), Obsolete("Use Recipient instead. Kept for loading legacy workflows.")]
    public new string Expression { get => base.Expression; set => base.Expression = value; }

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

    [Category("0 - Task Specific"), DisplayName("Open Browser Automatically"), Description("When the device-code sign-in is required, automatically open the verification URL in the default browser.")]
    public bool OpenBrowserAutomatically { get => _openBrowserAutomatically; set => SetField(ref _openBrowserAutomatically, value); }

    [Category("0 - Task Specific"), DisplayName("Device Code Timeout (s)"), Description("Maximum number of seconds to wait for the user to complete the device-code sign-in. 0 disables the timeout.")]
    public int DeviceCodeTimeoutSeconds { get => _deviceCodeTimeoutSeconds; set => SetField(ref _deviceCodeTimeoutSeconds, value); }

    public SendMailViaGraphDelegatedTask()
    {
        Name = "Send E-Mail via Graph (Delegated) Task";
    }

    protected override async Task<bool> DoAsync(IWorkflowDataContext context)
    {
        var mailText = Resolve<string>(Body) ?? GetInput<string>(context);
        var clientId = Resolve<string>(ClientId);
        // Blankness is tested on the raw property before resolving; when it is blank the default
        // is used and Resolve is not called.
        var authority = string.IsNullOrWhiteSpace(Authority) ? DefaultAuthority : Resolve<string>(Authority);
        var redirectUri = string.IsNullOrWhiteSpace(RedirectUri) ? "http://localhost" : Resolve<string>(RedirectUri);
        // The cache path is worked out, and its default folder created, before the ClientId check
        // below runs.
        var cachePath = ResolveTokenCachePath();

        var recipients = ResolveExpression<string>()?.Split(new[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries);
        var recipientsCc = Resolve<string>(Cc)?.Split(new[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries);
        var recipientsBcc = Resolve<string>(Bcc)?.Split(new[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries);

        // Fails before any MSAL object is built if no client id resolves.
        if (string.IsNullOrWhiteSpace(clientId))
            throw new InvalidOperationException("ClientId must be set for the delegated Microsoft Graph mail task.");

        // This await can take minutes: it waits for the user to finish device-code sign-in, unless
        // a cached account yields a token silently or the timeout cancels.
        var accessToken = await AcquireAccessTokenAsync(clientId, authority, redirectUri, cachePath).ConfigureAwait(false);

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

        if (recipientsCc != null && recipientsCc.Length > 0)
            message["ccRecipients"] = ToRecipientList(recipientsCc);
        if (recipientsBcc != null && recipientsBcc.Length > 0)
            message["bccRecipients"] = ToRecipientList(recipientsBcc);

        var payload = new Dictionary<string, object>
        {
            ["message"] = message,
            ["saveToSentItems"] = SaveToSentItems
        };

        var json = JsonConvert.SerializeObject(payload);

        // The /me endpoint sends from whichever account the token belongs to, so the sender is
        // chosen at sign-in rather than by a property.
        using (var request = new HttpRequestMessage(HttpMethod.Post, GraphSendMailEndpoint))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            using (var response = await HttpClient.SendAsync(request).ConfigureAwait(false))
            {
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
    /// An explicit TokenCachePath wins and its folder is not created here; the save handler in
    /// AttachFileTokenCache creates it on write. Otherwise the file is msal_cache.bin in an
    /// Jalvivex.Workflows folder under the local application data folder. On Windows this is
    /// %LOCALAPPDATA%\Jalvivex.Workflows\msal_cache.bin, and CreateDirectory does nothing if the
    /// folder already exists.
    /// </summary>
    private string ResolveTokenCachePath()
    {
        var explicitPath = Resolve<string>(TokenCachePath);
        if (!string.IsNullOrWhiteSpace(explicitPath))
            return explicitPath;

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalvivex.Workflows");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "msal_cache.bin");
    }

    /// <summary>
    /// Holds AuthLock for the whole acquisition, including the wait for the user. The finally block
    /// releases it even when sign-in throws or is cancelled.
    /// </summary>
    private async Task<string> AcquireAccessTokenAsync(string clientId, string authority, string redirectUri, string cachePath)
    {
        await AuthLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // A new public client app is built on each call, so its in-memory cache starts empty
            // and earlier tokens reach it only through the file cache attached next.
            var app = PublicClientApplicationBuilder.Create(clientId)
                .WithAuthority(authority, validateAuthority: false)
                .WithRedirectUri(redirectUri)
                .Build();

            // The file cache must be attached before GetAccountsAsync, because that read runs the
            // before-access handler that loads the file.
            AttachFileTokenCache(app.UserTokenCache, cachePath);

            var accounts = await app.GetAccountsAsync().ConfigureAwait(false);
            // Only the first cached account is tried; if the file holds several, MSAL's ordering
            // decides which one is used.
            var account = accounts.FirstOrDefault();

            if (account != null)
            {
                try
                {
                    // Returns a cached token or refreshes it with a stored refresh token. Only
                    // MsalUiRequiredException leads to a new sign-in; any other exception
                    // propagates to the caller.
                    var silentResult = await app.AcquireTokenSilent(DefaultScopes, account).ExecuteAsync().ConfigureAwait(false);
                    return silentResult.AccessToken;
                }
                catch (MsalUiRequiredException)
                {
                    // Fall through to interactive sign-in below
                }
            }

            // The callback receives the user code and verification URL; MSAL then polls until the
            // user finishes, the code expires or the token from BuildDeviceCodeCancellationToken
            // cancels. The callback does its work synchronously and returns a completed task.
            var result = await app.AcquireTokenWithDeviceCode(DefaultScopes, deviceCodeResult =>
            {
                // A 72-character line of '=' above and below frames the prompt so it stands out in
                // the log and on the console.
                var hr = new string('=', 72);
                var message =
                    Environment.NewLine + hr + Environment.NewLine +
                    "Microsoft Graph sign-in required." + Environment.NewLine +
                    "  1. Open: " + deviceCodeResult.VerificationUrl + Environment.NewLine +
                    "  2. Enter code: " + deviceCodeResult.UserCode + Environment.NewLine +
                    "  3. Sign in with the mailbox you want to send from." + Environment.NewLine +
                    string.Format("Code expires at (UTC): {0:u}{1}", deviceCodeResult.ExpiresOn, Environment.NewLine) +
                    hr;

                // The prompt goes to the logger, if one is set, and to stdout, so it is visible
                // wherever the operator is watching.
                Logger?.LogWarning(message);
                Console.Out.WriteLine(message);

                // The browser only saves typing the URL; the code still has to be entered by hand.
                if (OpenBrowserAutomatically)
                    TryOpenBrowser(deviceCodeResult.VerificationUrl);

                return Task.CompletedTask;
            })
            .WithExtraQueryParameters(new Dictionary<string, string>
            {
                // Forces the picker so the operator can confirm which account they sign in as.
                ["prompt"] = "select_account"
            })
            .ExecuteAsync(BuildDeviceCodeCancellationToken())
            .ConfigureAwait(false);

            // By now the after-access handler has written the new tokens to the cache file, so the
            // next run can take the silent path.
            return result.AccessToken;
        }
        finally
        {
            _deviceCodeCts?.Dispose();
            _deviceCodeCts = null;
            AuthLock.Release();
        }
    }

    /// <summary>
    /// Example: 300 gives a token that cancels five minutes after this call, while 0 or a negative
    /// value gives CancellationToken.None, so MSAL waits until the device code itself expires.
    /// </summary>
    private CancellationToken BuildDeviceCodeCancellationToken()
    {
        if (DeviceCodeTimeoutSeconds <= 0)
            return CancellationToken.None;

        // The timer starts when the source is created, so the countdown begins as ExecuteAsync is
        // invoked and covers the whole polling period.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(DeviceCodeTimeoutSeconds));
        _deviceCodeCts = cts;
        return cts.Token;
    }

    /// <summary>
    /// Opens the URL in the default browser on a best-effort basis: shell execute on Windows,
    /// xdg-open on Linux and open on macOS. Other platforms do nothing. A launch failure is only
    /// logged, since the URL has already been printed.
    /// </summary>
    private void TryOpenBrowser(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;

        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // UseShellExecute lets a URL open through the registered browser; without it,
                // Process.Start would try to run the URL as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", url);
            }
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex, "Failed to open browser for device-code sign-in. Please open the URL manually.");
        }
    }

    /// <summary>
    /// Connects MSAL's cache notifications to a file. Before each cache access, the file's
    /// contents, if present, replace the in-memory cache. After each access, the cache is written
    /// back only when its state changed. MSAL's v3 serialization format is used for both reading
    /// and writing.
    /// </summary>
    private static void AttachFileTokenCache(ITokenCache cache, string cachePath)
    {
        cache.SetBeforeAccess(args =>
        {
            if (File.Exists(cachePath))
            {
                var data = File.ReadAllBytes(cachePath);
                args.TokenCache.DeserializeMsalV3(data);
            }
        });

        cache.SetAfterAccess(args =>
        {
            // Reads that changed nothing, such as a silent lookup that found a valid token, skip
            // the disk write.
            if (!args.HasStateChanged)
                return;

            var data = args.TokenCache.SerializeMsalV3();
            // GetDirectoryName returns an empty string for a bare file name, in which case no
            // folder is created and the file lands in the current directory.
            var dir = Path.GetDirectoryName(cachePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllBytes(cachePath, data);
        });
    }

    /// <summary>
    /// Turns address strings into Graph recipient objects, trimming each one and skipping nulls and
    /// blanks. A null array gives an empty list, so recipient keys always serialize as JSON arrays.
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
}
