using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalvivex.Workflows.UI.Core.Contracts.Services;
using Newtonsoft.Json;

namespace Jalvivex.Workflows.UI.Core.Services;

/// <summary>
/// Keeps the settings as general.json and each group as a folder of files, one per key, under the
/// user's local application data.
/// </summary>
public class GeneralSettingsService : IGeneralSettingsService
{
    /// <summary>The editor's per-user data folder, the one the host's update marker also uses.</summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ultimate jalveNor",
        "JALVIVEX Workflows");

    private readonly string _rootDirectory = Path.Combine(DataDirectory, "settings");

    private string SettingsFile => Path.Combine(_rootDirectory, "general.json");

    public GeneralSettings Settings { get; private set; } = new();

    public void Load()
    {
        if (File.Exists(SettingsFile))
        {
            Settings = JsonConvert.DeserializeObject<GeneralSettings>(File.ReadAllText(SettingsFile)) ?? new GeneralSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(_rootDirectory);
        File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(Settings, Formatting.Indented));
    }

    public string? GetValue(string group, string key, string extension)
    {
        var path = ResolvePath(group, key, extension);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void SetValue(string group, string key, string value, string extension)
    {
        var path = ResolvePath(group, key, extension);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, value);
    }

    public void RemoveValue(string group, string key, string extension)
    {
        File.Delete(ResolvePath(group, key, extension));
    }

    public IEnumerable<string> GetKeys(string group, string extension)
    {
        var directory = Path.Combine(_rootDirectory, group);
        if (!Directory.Exists(directory))
        {
            return [];
        }
        return Directory.GetFiles(directory, "*" + extension).Select(Path.GetFileNameWithoutExtension).ToList();
    }

    public string ResolvePath(string group, string key, string extension)
    {
        return Path.Combine(_rootDirectory, group, key + extension);
    }
}
