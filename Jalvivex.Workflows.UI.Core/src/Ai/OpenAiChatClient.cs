using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalvivex.Workflows.UI.Core.Ai;

/// <summary>
/// Per-model request options for OpenAI chat.
/// <list type="bullet">
///   <item><see cref="Temperature"/> — opt-in; <c>null</c> omits it (reasoning models reject anything but the default)</item>
///   <item><see cref="ReasoningEffort"/> — <c>low</c> / <c>medium</c> / <c>high</c>, sent as <c>reasoning_effort</c>; honoured only for reasoning models (o-series, gpt-5*)</item>
///   <item><see cref="MaxOutputTokens"/> — sent as <c>max_completion_tokens</c>; 0 (or negative) omits the cap so the model's own default applies</item>
///   <item><see cref="ShowAllModels"/> — lists every model id instead of only current chat models</item>
/// </list>
/// </summary>
public sealed class OpenAiRequestOptions
{
    public double? Temperature { get; set; }
    public string? ReasoningEffort { get; set; }
    public int MaxOutputTokens { get; set; }
    public bool ShowAllModels { get; set; }
}

/// <summary>
/// <see cref="IAiChatClient"/> for OpenAI's <c>/v1/chat/completions</c> endpoint.
/// Key required.
/// </summary>
public sealed class OpenAiChatClient : IAiChatClient
{
    /// <summary>
    /// Substrings that mark a model id as not a text chat model; "-pro" also removes pro variants
    /// from the default list.
    /// </summary>
    private static readonly string[] NonChatModelMarkers =
    {
        "embedding", "whisper", "tts", "dall-e", "davinci", "babbage", "curie", "ada", "moderation",
        "image", "audio", "realtime", "transcribe", "search", "instruct", "codex", "computer-use", "sora", "-pro",
    };

    private static readonly string[] ReasoningModelPrefixes = { "o1", "o3", "o4", "gpt-5" };

    private readonly HttpClient _httpClient;
    private readonly string _endpoint;
    private readonly string _model;
    private readonly string _apiKey;
    private readonly OpenAiRequestOptions _options;

    public OpenAiChatClient(HttpClient httpClient, string endpoint, string model, string apiKey, OpenAiRequestOptions? options = null)
    {
        _httpClient = httpClient;
        _endpoint = (endpoint ?? string.Empty).TrimEnd('/');
        _model = model;
        _apiKey = apiKey;
        _options = options ?? new OpenAiRequestOptions();
    }

    public string DisplayName => $"OpenAI · {_model}";

    /// <summary>Models that reject <c>temperature</c> and honour <c>reasoning_effort</c>.</summary>
    public static bool IsReasoningModel(string? model)
    {
        if (string.IsNullOrWhiteSpace(model))
            return false;
        // Trimmed and lower-cased so " O3-mini" matches the "o3" prefix.
        var id = model.Trim().ToLowerInvariant();
        // Ids containing "chat-latest" are not counted as reasoning models even with a gpt-5
        // prefix, so they keep temperature.
        return ReasoningModelPrefixes.Any(p => id.StartsWith(p, StringComparison.Ordinal))
               && !id.Contains("chat-latest");
    }

    public async Task<string> CompleteAsync(IReadOnlyList<AiChatMessage> messages, CancellationToken cancellationToken)
    {
        EnsureConfigured();
        var payload = BuildPayload(messages, _options.Temperature);
        var (status, body) = await PostAsync(payload, cancellationToken).ConfigureAwait(false);
        // Only a 400 whose error text mentions temperature, and only when a temperature was sent,
        // triggers the single retry.
        if (status == HttpStatusCode.BadRequest
            && _options.Temperature.HasValue
            && ExtractError(body).Contains("temperature", StringComparison.OrdinalIgnoreCase))
        {
            // Model rejected the overridden temperature — retry at its own default once.
            payload = BuildPayload(messages, null);
            (status, body) = await PostAsync(payload, cancellationToken).ConfigureAwait(false);
        }

        // A failed retry falls through to this check and reports the second response's status and
        // error.
        if ((int)status < 200 || (int)status >= 300)
            throw new HttpRequestException($"OpenAI returned {(int)status} {status}: {ExtractError(body)}");

        // The first choice's content is returned; a missing path gives an empty string.
        return JObject.Parse(body)["choices"]?.FirstOrDefault()?["message"]?["content"]?.ToString()
               ?? string.Empty;
    }

    /// <summary>
    /// Assembles the chat-completions payload. <paramref name="temperature"/> is the per-call
    /// decision (retry must be able to drop it).
    /// </summary>
    private JObject BuildPayload(IReadOnlyList<AiChatMessage> messages, double? temperature)
    {
        // For reasoning models temperature is never sent and reasoning_effort may be; for others
        // the reverse.
        var reasoning = IsReasoningModel(_model);
        var payload = new JObject
        {
            ["model"] = _model,
            ["response_format"] = new JObject { ["type"] = "json_object" },
            ["messages"] = new JArray(messages.Select(m => new JObject { ["role"] = m.RoleName, ["content"] = m.Content })),
        };

        if (temperature.HasValue && !reasoning)
            payload["temperature"] = temperature.Value;

        if (reasoning && !string.IsNullOrWhiteSpace(_options.ReasoningEffort))
            payload["reasoning_effort"] = _options.ReasoningEffort!.Trim().ToLowerInvariant();

        if (_options.MaxOutputTokens > 0)
            payload["max_completion_tokens"] = _options.MaxOutputTokens;

        return payload;
    }

    private async Task<(HttpStatusCode Status, string Body)> PostAsync(JObject payload, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Post, _endpoint + "/chat/completions");
        request.Content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Status and body are returned without throwing so the caller can decide whether to retry.
        return (response.StatusCode, body);
    }

    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_apiKey))
            throw new InvalidOperationException("No OpenAI API key configured.");

        using var request = CreateRequest(HttpMethod.Get, _endpoint + "/models");
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"OpenAI returned {(int)response.StatusCode} {response.ReasonPhrase}: {ExtractError(body)}");

        // A missing data array gives an empty list; blank and duplicate ids are dropped before
        // filtering.
        var ids = (JObject.Parse(body)["data"]?
                       .Select(m => m["id"]?.ToString())
                       .Where(id => !string.IsNullOrWhiteSpace(id))
                       .Distinct() ?? Enumerable.Empty<string?>())
            .Select(id => id!)
            .ToList();

        // ShowAllModels bypasses the chat filter entirely; both paths are sorted.
        var chatCandidates = _options.ShowAllModels ? ids : ids.Where(IsCurrentChatModel).ToList();
        return chatCandidates.OrderBy(id => id).ToList();
    }

    /// <summary>
    /// Current text chat models: the GPT-4o generation and the o-series / gpt-5 reasoning
    /// models — excluding audio / realtime / search / image / instruct / codex specialists
    /// and dated snapshots (one entry per family, aliases only).
    /// </summary>
    private static bool IsCurrentChatModel(string id)
    {
        var lower = id.ToLowerInvariant();
        // Only ids in the gpt-, o1, o3, o4 and chatgpt- families pass; everything else is rejected
        // first.
        if (!lower.StartsWith("gpt-") && !lower.StartsWith("o1") && !lower.StartsWith("o3")
            && !lower.StartsWith("o4") && !lower.StartsWith("chatgpt-"))
            return false;
        if (NonChatModelMarkers.Any(marker => lower.Contains(marker)))
            return false;
        // Older families and early o1 variants are excluded by prefix; "gpt-4" is matched exactly
        // so "gpt-4o" survives.
        if (lower.StartsWith("gpt-3.5") || lower.StartsWith("gpt-4-") || lower == "gpt-4"
            || lower.StartsWith("gpt-4.5") || lower.StartsWith("o1-mini") || lower.StartsWith("o1-preview"))
            return false;

        // Drops dated snapshots, e.g. "gpt-4o-2024-08-06" or "gpt-4-0613", leaving the undated
        // aliases.
        return !Regex.IsMatch(lower, @"-\d{4}-\d{2}-\d{2}$|-\d{4}$"); // dated snapshots
    }

    private void EnsureConfigured()
    {
        if (string.IsNullOrWhiteSpace(_apiKey))
            throw new InvalidOperationException("No OpenAI API key configured.");
        if (string.IsNullOrWhiteSpace(_model))
            throw new InvalidOperationException("No OpenAI model configured.");
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string url)
        => new(method, url) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _apiKey) } };

    private static string ExtractError(string? body)
    {
        try
        {
            // The API's error.message is preferred; an empty or null body falls through to the raw
            // text.
            var parsed = JObject.Parse(body ?? string.Empty)["error"]?["message"]?.ToString();
            if (!string.IsNullOrWhiteSpace(parsed))
                return parsed!;
        }
        catch
        {
            // Non-JSON error body — fall through to the raw text.
        }

        return body is { Length: > 400 } ? body[..400] + "…" : body ?? string.Empty;
    }
}
