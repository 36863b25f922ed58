using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Jalvivex.Workflows.UI.Core.Services;

/// <summary>
/// The workflow files opened or saved last, newest first, kept as recent-files.json in the
/// user's local application data.
/// </summary>
public class RecentFilesService
{
    private const int MaxEntries = 10;

    private readonly string _filePath = Path.Combine(GeneralSettingsService.DataDirectory, "recent-files.json");

    public List<string> Load()
    {
        try
        {
            return File.Exists(_filePath) ? JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(_filePath)) ?? [] : [];
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>Moves the file to the top of the list, drops the oldest beyond ten and saves.</summary>
    public List<string> AddAndSave(string filePath)
    {
        var files = Load().Where(x => !string.Equals(x, filePath, StringComparison.OrdinalIgnoreCase)).Prepend(filePath).Take(MaxEntries).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonConvert.SerializeObject(files, Formatting.Indented));
        return files;
    }
}
