/*
 * Stores the record of a downloaded update as indented JSON in pending-update.json, in the same
 * local application data folder as the layout file. Load returns null when the file is missing,
 * unreadable or not valid JSON. Save writes to a temporary file and then moves it over the marker,
 * and Clear deletes it as a best effort.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalvivex.Workflows.UI.Host.Updates;

/// <summary>Record describing a downloaded and verified update waiting to be applied.</summary>
public sealed class PendingUpdate
{
    /// <summary>
    /// Defaults are empty strings, so a marker deserialized without these fields still yields
    /// non-null values.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    public string ZipPath { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public DateTimeOffset DownloadedUtc { get; set; }
}

/// <summary>Reads, writes and clears the pending-update marker persisted in %LOCALAPPDATA%.</summary>
internal static class PendingUpdateStore
{
    private static readonly JsonSerializerOptions s_options = new()
    {
        WriteIndented = true
    };

    public static string DataDirectory { get; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ultimate jalveNor",
            "JALVIVEX Workflows");

    public static string FilePath { get; } = Path.Combine(DataDirectory, "pending-update.json");

    public static PendingUpdate? Load()
    {
        try
        {
            if (File.Exists(FilePath) is false)
            {
                return null;
            }

            string json = File.ReadAllText(FilePath);
            // JSON that is the literal null also deserializes to null, the same result as a
            // missing file.
            return JsonSerializer.Deserialize<PendingUpdate>(json, s_options);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(PendingUpdate pending)
    {
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(DataDirectory);

        // The marker is written beside its final name and moved over it with overwrite, so a
        // reader finds either the old file or the complete new one.
        string tempFile = FilePath + ".tmp";
        File.WriteAllText(tempFile, JsonSerializer.Serialize(pending, s_options));
        File.Move(tempFile, FilePath, overwrite: true);
    }

    /// <summary>
    /// Unlike Save, failures here are swallowed, and a marker that cannot be deleted stays in
    /// place.
    /// </summary>
    public static void Clear()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
        catch
        {
            // best effort only
        }
    }
}
