using System.Collections.Generic;

namespace Jalvivex.Workflows.UI.Core.Contracts.Services;

/// <summary>
/// The editor's own settings (<see cref="Settings"/>) and named values stored per group, such as
/// prefabs and the AI assistant options.
/// </summary>
public interface IGeneralSettingsService
{
    GeneralSettings Settings { get; }

    void Load();

    void Save();

    /// <summary>Returns null when no value is stored under the key.</summary>
    string? GetValue(string group, string key, string extension);

    void SetValue(string group, string key, string value, string extension);

    void RemoveValue(string group, string key, string extension);

    /// <summary>The keys stored in a group with the given extension.</summary>
    IEnumerable<string> GetKeys(string group, string extension);

    string ResolvePath(string group, string key, string extension);
}

public class GeneralSettings
{
    /// <summary>The folder the project explorer opened last.</summary>
    public string? WorkingDirectory { get; set; }
}
