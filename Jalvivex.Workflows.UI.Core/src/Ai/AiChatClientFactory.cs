/*
 * Builds a chat client from saved settings: OpenAi selects the OpenAI client with the decrypted
 * key and request options, and any other provider falls back to Ollama. Every client shares one
 * static HttpClient whose own timeout is disabled.
 */
using System;
using System.Net.Http;
using System.Threading;

namespace Jalvivex.Workflows.UI.Core.Ai;

public sealed class AiChatClientFactory
{
	private static readonly HttpClient SharedHttpClient = new HttpClient
	{
		Timeout = Timeout.InfiniteTimeSpan
	};

	public IAiChatClient Create(AiAssistantSettings settings)
	{
		if (settings == null)
		{
			throw new ArgumentNullException("settings");
		}
		if (settings.Provider == AiProviderType.OpenAi)
		{
			return new OpenAiChatClient(SharedHttpClient, settings.OpenAiEndpoint, settings.OpenAiModel, AiAssistantSettingsStore.UnprotectApiKey(settings.OpenAiApiKeyProtected), new OpenAiRequestOptions
			{
				Temperature = (settings.SendTemperature ? new double?(settings.Temperature) : ((double?)null)),
				ReasoningEffort = settings.ReasoningEffort,
				MaxOutputTokens = settings.MaxOutputTokens,
				ShowAllModels = settings.ShowAllModels
			});
		}
		// Ollama receives Temperature regardless of SendTemperature, and neither ReasoningEffort
		// nor ShowAllModels is passed.
		return new OllamaChatClient(SharedHttpClient, settings.OllamaEndpoint, settings.OllamaModel, settings.Temperature, settings.MaxOutputTokens);
	}
}
