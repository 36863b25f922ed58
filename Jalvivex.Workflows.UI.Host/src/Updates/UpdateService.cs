using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.UI.Host.Updates;

/// <summary>The update manifest: the newest version, where its archive is and the archive's SHA-256 (hex).</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// Reads the update manifest (JSON at the configured address), and downloads and verifies a newer
/// version's archive, which it records as the pending update that the next start applies.
/// </summary>
public sealed class UpdateService(string? manifestUrl)
{
    private static readonly HttpClient s_client = new();

    /// <summary>Without a manifest address there is nothing to check.</summary>
    public bool IsConfigured => string.IsNullOrWhiteSpace(manifestUrl) is false;

    /// <summary>Returns the manifest when it names a version newer than the running one, else null.</summary>
    public async Task<UpdateManifest?> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (IsConfigured is false)
        {
            return null;
        }

        UpdateManifest? manifest = await s_client.GetFromJsonAsync<UpdateManifest>(manifestUrl, cancellationToken);
        return manifest is not null && IsNewer(manifest.Version, AppVersion.Version) ? manifest : null;
    }

    /// <summary>A version that does not parse is never newer.</summary>
    public static bool IsNewer(string candidate, string current) =>
        System.Version.TryParse(candidate, out Version? next)
        && (System.Version.TryParse(current, out Version? running) is false || next > running);

    /// <summary>Downloads the archive, checks its SHA-256 and saves the pending-update marker.</summary>
    public async Task<PendingUpdate> DownloadAsync(UpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        string directory = Path.Combine(PendingUpdateStore.DataDirectory, "updates");
        Directory.CreateDirectory(directory);
        string zipPath = Path.Combine(directory, $"{manifest.Version}.zip");

        byte[] data = await s_client.GetByteArrayAsync(manifest.Url, cancellationToken);
        string hash = Convert.ToHexString(SHA256.HashData(data));
        if (string.Equals(hash, manifest.Sha256, StringComparison.OrdinalIgnoreCase) is false)
        {
            throw new InvalidDataException($"The archive of version {manifest.Version} does not match its SHA-256.");
        }

        await File.WriteAllBytesAsync(zipPath, data, cancellationToken);
        PendingUpdate pending = new()
        {
            Version = manifest.Version,
            ZipPath = zipPath,
            Sha256 = hash,
            DownloadedUtc = DateTimeOffset.UtcNow
        };
        PendingUpdateStore.Save(pending);
        return pending;
    }
}
