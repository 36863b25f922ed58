// Plain stand-in for a chat-completions service (the model behind ChatGptPromptTask in 003 is not
// rebuilt). It listens on an HTTP prefix and answers each POSTed chat request in the
// chat-completions reply form: the one choice repeats the last message it was sent, prefixed with
// "Echo: ". A request without a bearer key gets 401 with an error object, as the real service does.
// Start: dotnet run --project stubs/ChatCompletions -- http://localhost:5199/, then set the task's
// Endpoint to that address.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ChatCompletions;

public static class ChatCompletionsEndpoint
{
    /// <summary>Answers requests on the prefix until the listener is stopped.</summary>
    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                await AnswerAsync(context);
            }
        });
        return listener;
    }

    private static async Task AnswerAsync(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream);
        var request = JsonNode.Parse(await reader.ReadToEndAsync());
        var key = context.Request.Headers["Authorization"]?.Replace("Bearer", "").Trim();
        JsonObject reply;
        if (string.IsNullOrEmpty(key))
        {
            context.Response.StatusCode = 401;
            reply = new JsonObject { ["error"] = new JsonObject { ["message"] = "No API key provided.", ["type"] = "invalid_request_error", ["code"] = "missing_api_key" } };
        }
        else
        {
            var messages = request?["messages"]?.AsArray();
            var last = messages?.Count > 0 ? messages[^1]?["content"]?.ToString() : "";
            reply = new JsonObject
            {
                ["object"] = "chat.completion",
                ["model"] = request?["model"]?.ToString(),
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = "Echo: " + last },
                    ["finish_reason"] = "stop"
                })
            };
        }

        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://localhost:5199/";
        using var listener = Start(prefix);
        Console.WriteLine($"Chat completions stand-in on {prefix}; press Enter to stop.");
        Console.ReadLine();
    }
}
