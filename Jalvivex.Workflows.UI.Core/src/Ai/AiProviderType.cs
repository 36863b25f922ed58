namespace Jalvivex.Workflows.UI.Core.Ai;

/// <summary>The chat provider <see cref="AiChatClientFactory"/> creates a client for.</summary>
public enum AiProviderType
{
    Ollama,
    OpenAi,
}
