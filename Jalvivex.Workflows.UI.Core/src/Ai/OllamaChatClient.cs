/*
 * Talks to an Ollama server over HTTP: CompleteAsync posts the whole conversation as one
 * non-streaming JSON request and returns the reply text, while ListModelsAsync reads the names of
 * the installed models. Both calls share the caller-supplied HttpClient and the base endpoint
 * fixed in the constructor. Both turn a non-success status into an HttpRequestException that
 * carries a shortened copy of the response body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalvivex.Workflows.UI.Core.Ai;

/// <summary>
/// <see cref="IAiChatClient"/> for a local Ollama server's native <c>/api/chat</c> endpoint.
/// </summary>
public sealed class OllamaChatClient : IAiChatClient
{
    private readonly HttpClient _httpClient;
    private readonly string _endpoint;
    private readonly string _model;
    private readonly double _temperature;
    private readonly int _maxOutputTokens;

    public OllamaChatClient(HttpClient httpClient, string endpoint, string model, double temperature, int maxOutputTokens = 0)
    {
        _httpClient = httpClient;
        // Trailing slashes are stripped so appending "/api/chat" or "/api/tags" never produces a
        // double slash; a null endpoint becomes empty, which leaves only the relative path.
        _endpoint = (endpoint ?? string.Empty).TrimEnd('/');
        _model = model;
        _temperature = temperature;
        _maxOutputTokens = maxOutputTokens;
    }

    public string DisplayName => $"Ollama · {_model}";

    public async Task<string> CompleteAsync(IReadOnlyList<AiChatMessage> messages, CancellationToken cancellationToken)
    {
        // Only completion needs a model; listing models works without one.
        if (string.IsNullOrWhiteSpace(_model))
            throw new InvalidOperationException("No Ollama model configured.");

        var options = new JObject { ["temperature"] = _temperature };
        // num_predict is sent only for a positive cap, so 0 or a negative value leaves the
        // server's own output limit in place.
        if (_maxOutputTokens > 0)
            options["num_predict"] = _maxOutputTokens;

        // "stream" false makes the server answer with one JSON object instead of a stream of
        // chunks, and "format" json asks the model for JSON output.
        var payload = new JObject
        {
            ["model"] = _model,
            ["stream"] = false,
            ["format"] = "json",
            ["options"] = options,
            ["messages"] = new JArray(System.Linq.Enumerable.Select(messages,
                m => new JObject { ["role"] = m.RoleName, ["content"] = m.Content })),
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint + "/api/chat")
        {
            Content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json"),
        };
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so a failure message can quote it.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Ollama returned {(int)response.StatusCode} {response.ReasonPhrase}: {Truncate(body)}");

        // A body without message.content yields an empty string; a body that is not JSON makes
        // JObject.Parse throw.
        return JObject.Parse(body)["message"]?["content"]?.ToString() ?? string.Empty;
    }

    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(_endpoint + "/api/tags", cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Ollama returned {(int)response.StatusCode} {response.ReasonPhrase}: {Truncate(body)}");

        var models = JObject.Parse(body)["models"];
        return models?
                   .Select(m => m["name"]?.ToString())
                   .Where(name => !string.IsNullOrWhiteSpace(name))
                   .OrderBy(name => name)
                   .ToList()
               ?? new List<string>();
    }

    /// <summary>
    /// Cuts text longer than 400 characters to its first 400 plus an ellipsis; null becomes empty.
    /// </summary>
    private static string Truncate(string? text)
        => text is { Length: > 400 } ? text[..400] + "…" : text ?? string.Empty;
}
