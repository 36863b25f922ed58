namespace Jalvivex.Workflows.UI.Core.Ai;

/// <summary>Who wrote a chat message; <see cref="AiChatMessage.RoleName"/> maps it to the wire name.</summary>
public enum AiChatRole
{
    User,
    Assistant,
    System,
}
