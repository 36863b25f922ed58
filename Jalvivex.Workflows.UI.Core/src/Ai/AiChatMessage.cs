namespace Jalvivex.Workflows.UI.Core.Ai;

/// <summary>
/// One message of a chat conversation sent to an <see cref="IAiChatClient"/>.
/// </summary>
public sealed class AiChatMessage
{
    /// <summary>
    /// Null content becomes an empty string, so Content is never null when serialized into a
    /// request.
    /// </summary>
    public AiChatMessage(AiChatRole role, string content)
    {
        Role = role;
        Content = content ?? string.Empty;
    }

    public AiChatRole Role { get; }

    public string Content { get; }

    /// <summary>Wire name of the role as the chat endpoints expect it.</summary>
    public string RoleName => Role switch
    {
        AiChatRole.System => "system",
        AiChatRole.Assistant => "assistant",
        _ => "user",
    };
}
