using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.UI.Core.Ai;

/// <summary>
/// A chat endpoint the assistant talks to; <see cref="AiChatClientFactory"/> creates one per provider.
/// </summary>
public interface IAiChatClient
{
    string DisplayName { get; }

    Task<string> CompleteAsync(IReadOnlyList<AiChatMessage> messages, CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken);
}
