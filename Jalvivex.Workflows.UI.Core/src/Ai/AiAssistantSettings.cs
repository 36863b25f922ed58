/*
 * Holds the AI assistant's options and stores them as indented JSON under one settings group and
 * key through the general settings service. Load falls back to defaults when nothing is stored or
 * reading fails. The OpenAI key is kept only in protected form: it is encrypted with Windows DPAPI
 * for the current user, base64-encoded, and turned back into plain text on demand.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Jalvivex.Workflows.UI.Core.Contracts.Services;
using Newtonsoft.Json;

namespace Jalvivex.Workflows.UI.Core.Ai;

public sealed class AiAssistantSettings
{
	public AiProviderType Provider { get; set; }

	public string OllamaEndpoint { get; set; } = "http://localhost:11434";

	public string OllamaModel { get; set; } = "llama3.1";

	public string OpenAiEndpoint { get; set; } = "https://api.openai.com/v1";

	public string OpenAiModel { get; set; } = "gpt-4o-mini";

	/// <summary>
	/// Holds the output of ProtectApiKey, never the plain key; AiChatClientFactory decodes it with
	/// UnprotectApiKey.
	/// </summary>
	public string? OpenAiApiKeyProtected { get; set; }

	public double Temperature { get; set; } = 0.2;

	/// <summary>
	/// When false, the OpenAI client gets no temperature at all, while the Ollama client always
	/// receives Temperature.
	/// </summary>
	public bool SendTemperature { get; set; } = true;

	public string ReasoningEffort { get; set; } = string.Empty;

	public int TimeoutSeconds { get; set; } = 180;

	public int MaxOutputTokens { get; set; }

	public bool ShowAllModels { get; set; }

	public bool IncludeCurrentWorkflow { get; set; } = true;

	public bool AutoInsert { get; set; }

	public bool GroupInsertedTasks { get; set; } = true;

	public bool AllowPushToHost { get; set; }

	public bool AllowHostControl { get; set; }

	public bool AllowLocalRun { get; set; }
}

public sealed class AiAssistantSettingsStore
{
	private const string Group = "ai";

	private const string Key = "assistant";

	private const string Extension = ".json";

	/// <summary>
	/// Passed to both Protect and Unprotect, so changing it leaves previously saved keys
	/// unreadable, and UnprotectApiKey then returns an empty string.
	/// </summary>
	private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Jalvivex.Workflows.AiAssistant");

	private readonly IGeneralSettingsService _settingsService;

	public AiAssistantSettingsStore(IGeneralSettingsService settingsService)
	{
		_settingsService = settingsService;
	}

	public AiAssistantSettings Load()
	{
		try
		{
			string value = _settingsService.GetValue(Group, Key, Extension);
			if (!string.IsNullOrWhiteSpace(value))
			{
				// A stored JSON null deserializes to null, hence the fallback; any read or parse
				// exception is swallowed and also yields defaults.
				return JsonConvert.DeserializeObject<AiAssistantSettings>(value) ?? new AiAssistantSettings();
			}
		}
		catch
		{
		}
		return new AiAssistantSettings();
	}

	public void Save(AiAssistantSettings settings)
	{
		_settingsService.SetValue(Group, Key, JsonConvert.SerializeObject(settings, Formatting.Indented), Extension);
	}

	public static string? ProtectApiKey(string? plainApiKey)
	{
		if (string.IsNullOrEmpty(plainApiKey))
		{
			return null;
		}
		byte[] bytes = Encoding.UTF8.GetBytes(plainApiKey);
		return Convert.ToBase64String(ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser));
	}

	public static string UnprotectApiKey(string? protectedApiKey)
	{
		if (string.IsNullOrEmpty(protectedApiKey))
		{
			return string.Empty;
		}
		try
		{
			// Throws for text that is not base64 or was protected by another Windows user or with
			// other entropy; each such failure becomes an empty key rather than an exception.
			byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedApiKey), Entropy, DataProtectionScope.CurrentUser);
			return Encoding.UTF8.GetString(bytes);
		}
		catch
		{
			return string.Empty;
		}
	}
}
