using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts.Extensions;
using Microsoft.Extensions.Logging;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;

namespace Jalvivex.Workflows.Extensions.Services;

/// <summary>
/// Downloads NuGet packages and extracts their assemblies by using the
/// NuGet.Protocol API directly.
/// </summary>
public class NugetPackageServiceAdvanced : INugetPackageService
{
    /// <summary>
    /// One lock shared by all instances so concurrent extractions serialize.
    /// </summary>
    private static readonly SemaphoreSlim ExtractionLock = new(1, 1);
    private readonly ILogger<NugetPackageServiceAdvanced> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly string _packagesFolder;
    private readonly SourceRepository _repository;

    // Marker written as the last step of a successful extraction. A folder without
    // it was left behind by an interrupted/failed run and must be re-extracted.
    private const string CompletionMarkerFileName = ".jalvivex-extracted";

    private const int DownloadRetryCount = 3;

    public NugetPackageServiceAdvanced(ILoggerFactory loggerFactory, string? packagesFolder = null, string? packageSourceName = null)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<NugetPackageServiceAdvanced>();
        _packagesFolder = packagesFolder ?? Path.Combine(AppContext.BaseDirectory, ".packages");
        Directory.CreateDirectory(_packagesFolder);

        SourceRepository repo = GetRepository(packageSourceName);
        _repository = repo ?? throw new ArgumentNullException(nameof(repo), "Failed to create NuGet repository from source.");
    }

    /// <summary>
    /// Downloads the requested package and its dependencies, returning the assembly paths.
    /// </summary>
    public async Task<IEnumerable<string>?> GetNugetPackageAsync(string packageName, string version, string? targetFramework = null, string? packageSource = "https://api.nuget.org/v3/index.json")
    {
        // A null framework defaults to the host's own target framework name, and a null source to
        // the nuget.org v3 feed.
        targetFramework ??= AppContext.TargetFrameworkName;
        packageSource ??= "https://api.nuget.org/v3/index.json";

        // A new instance is built per call so the requested source is used, while the packages
        // folder stays shared with this instance.
        NugetPackageServiceAdvanced instance = new(_loggerFactory, _packagesFolder, packageSource);

        return await instance.DownloadPackageAndDependenciesAsync(packageName, version, targetFramework, default);
    }

    /// <summary>
    /// Searches the given source for package metadata.
    /// </summary>
    public async Task<IEnumerable<object>> SearchForPackagesAsync(string id, string? source = null, CancellationToken cancellationToken = default)
    {
        SourceRepository repository = GetRepository(source);

        NuGet.Common.ILogger logger = NullLogger.Instance;
        PackageSearchResource resource = await repository.GetResourceAsync<PackageSearchResource>(cancellationToken);
        // Returns at most 30 results starting at offset 0, with prereleases excluded by the
        // filter.
        IEnumerable<IPackageSearchMetadata> searchResults = await resource.SearchAsync(id, new SearchFilter(false), 0, 30, logger, cancellationToken);
        return searchResults;
    }

    /// <summary>
    /// Builds a NuGet source repository from the enabled package sources. When a source name
    /// or URL matches a configured package source, that source is used; otherwise the first
    /// enabled source - typically nuget.org from the default source list - is used.
    /// </summary>
    private SourceRepository GetRepository(string? packageSourceName)
    {
        PackageSourceProvider sourceProvider = new(GetSettings());
        List<PackageSource> enabledSources = sourceProvider.LoadPackageSources()
            .Where(src => src.IsEnabled)
            .ToList();

        PackageSource? selectedSource = null;
        if (!string.IsNullOrEmpty(packageSourceName))
        {
            // Matches either the configured name or the source URL, ignoring case; with no match,
            // the first enabled source is used instead of the requested one.
            selectedSource = enabledSources.FirstOrDefault(
                src => string.Equals(src.Name, packageSourceName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(src.Source, packageSourceName, StringComparison.OrdinalIgnoreCase));
        }

        selectedSource ??= enabledSources.FirstOrDefault()
            ?? new PackageSource("https://api.nuget.org/v3/index.json");

        IEnumerable<Lazy<INuGetResourceProvider>> providers = Repository.Provider.GetCoreV3();
        return new SourceRepository(selectedSource, providers);
    }

    /// <summary>
    /// Downloads the package and all dependencies. Returns the list of assembly file paths found.
    /// </summary>
    public async Task<List<string>?> DownloadPackageAndDependenciesAsync(
        string packageId, string version, string targetFramework, CancellationToken cancellationToken = default)
    {
        // The framework is normalized to its short folder name, e.g. "net8.0", because later code
        // parses it with ParseFolder.
        NuGetFramework framework = NuGetFramework.Parse(targetFramework);
        targetFramework = framework.GetShortFolderName();

        // Resolve version.
        NuGetVersion? packageVersion;
        // "*" and "latest" (any case) resolve to the highest stable listed version; every other
        // value must parse as an exact NuGet version.
        if (version == "*" || version.Equals("latest", StringComparison.OrdinalIgnoreCase))
        {
            packageVersion = await GetLatestVersionAsync(packageId, cancellationToken);
        }
        else if (!NuGetVersion.TryParse(version, out packageVersion))
        {
            _logger.LogError("Invalid version format: {Version}", version);
            return null;
        }

        if (packageVersion == null)
        {
            _logger.LogError("No matching version found for {PackageId} with criteria {Version}", packageId, version);
            return null;
        }

        _logger.LogInformation("Resolved package {PackageId} version {PackageVersion} from {Source}", packageId, packageVersion, _repository.PackageSource.Source);

        HashSet<string> processed = new(StringComparer.OrdinalIgnoreCase);
        List<string> assemblies = [];

        await ProcessPackageAsync(packageId, packageVersion, targetFramework, processed, assemblies, cancellationToken);

        // An empty list is still returned, not null, when the package has no assemblies compatible
        // with the framework; null means only that the version could not be resolved.
        if (assemblies.Any())
        {
            _logger.LogInformation("Installed {PackageId} version {PackageVersion} with {AssemblyCount} assemblies.", packageId, packageVersion, assemblies.Count);
        }

        return assemblies;
    }

    /// <summary>
    /// Retrieves the latest version of a package from the package repository.
    /// </summary>
    private async Task<NuGetVersion?> GetLatestVersionAsync(string packageId, CancellationToken cancellationToken)
    {
        PackageMetadataResource metadataResource = await _repository.GetResourceAsync<PackageMetadataResource>(cancellationToken);
        using SourceCacheContext cache = new();
        IEnumerable<IPackageSearchMetadata>? metadataList = await metadataResource.GetMetadataAsync(packageId, false, false, cache, NullLogger.Instance, cancellationToken);

        NuGetVersion? latestVersion = metadataList?.Select((IPackageSearchMetadata m) => m.Identity.Version).OrderByDescending((NuGetVersion v) => v).FirstOrDefault();

        if (latestVersion == null)
        {
            _logger.LogError("Failed to retrieve latest version for {PackageId}", packageId);
        }

        return latestVersion;
    }

    /// <summary>
    /// Retrieves the best version of a dependency package that satisfies the specified version range.
    /// </summary>
    private async Task<NuGetVersion?> GetBestVersionForDependencyAsync(
        string packageId, VersionRange versionRange, string targetFramework, CancellationToken cancellationToken)
    {
        PackageMetadataResource metadataResource = await _repository.GetResourceAsync<PackageMetadataResource>(cancellationToken);

        // Use the cached repository metadata first; only hit the network when the
        // cache cannot satisfy the range.
        List<IPackageSearchMetadata>? metadataList = await GetPackageMetadataAsync(metadataResource, packageId, noCache: false, cancellationToken);
        if (metadataList == null || !metadataList.Any())
        {
            // The cached lookup found nothing: refresh from the source, then fall back to
            // prerelease versions for a dependency that is published only as a prerelease.
            metadataList = await GetPackageMetadataAsync(metadataResource, packageId, noCache: true, cancellationToken);
            if (!metadataList.Any())
            {
                metadataList = await GetPackageMetadataAsync(metadataResource, packageId, noCache: true, cancellationToken, includePrerelease: true);
            }
        }

        if (!metadataList.Any())
        {
            throw new Exception($"No metadata found for dependency package '{packageId}'.");
        }

        NuGetFramework targetNugetFramework = NuGetFramework.ParseFolder(targetFramework);

        List<IPackageSearchMetadata> candidates = metadataList
            .Where((IPackageSearchMetadata m) => versionRange == null || versionRange.Satisfies(m.Identity.Version))
            .ToList();

        // Cached metadata may be stale, so refresh from the source before giving up.
        if (!candidates.Any())
        {
            _logger.LogDebug(
                "No cached version of {PackageId} satisfies {VersionRange}. Refreshing metadata from the source...",
                packageId, versionRange);

            metadataList = await GetPackageMetadataAsync(metadataResource, packageId, noCache: true, cancellationToken);
            candidates = metadataList
                .Where((IPackageSearchMetadata m) => versionRange == null || versionRange.Satisfies(m.Identity.Version))
                .ToList();

            if (!candidates.Any())
            {
                string availableVersions = string.Join(", ",
                    metadataList
                        .Select((IPackageSearchMetadata m) => m.Identity.Version)
                        .OrderByDescending((NuGetVersion v) => v)
                        .Take(5));

                throw new Exception($"No version for package '{packageId}' found that satisfies version range {versionRange} " +
                                    $"(available: {availableVersions}).");
            }
        }

        // Filter candidates by compatibility with the target framework.
        List<IPackageSearchMetadata> compatibleVersions = candidates;
        if (compatibleVersions.Count() > 0)
        {
            List<IPackageSearchMetadata> filteredVersions = new List<IPackageSearchMetadata>();

            foreach (IPackageSearchMetadata metadata in compatibleVersions)
            {
                IEnumerable<PackageDependencyGroup>? dependencyGroups = metadata.DependencySets;
                // Versions with no dependency groups declare no framework limits and are kept.
                if (dependencyGroups == null || !dependencyGroups.Any())
                {
                    filteredVersions.Add(metadata);
                    continue;
                }

                PackageDependencyGroup? compatibleGroup = GetCompatibleDependencyGroup(dependencyGroups, targetNugetFramework);

                if (compatibleGroup != null)
                {
                    filteredVersions.Add(metadata);
                }
            }

            compatibleVersions = filteredVersions;
        }

        if (!compatibleVersions.Any())
        {
            throw new Exception($"No version for package '{packageId}' found that satisfies version range {versionRange} and is compatible with {targetFramework}.");
        }

        NuGetVersion? bestMatch = compatibleVersions
            .Select((IPackageSearchMetadata m) => m.Identity.Version)
            .OrderByDescending((NuGetVersion v) => v)
            .FirstOrDefault();

        if (bestMatch == null)
        {
            throw new Exception($"No version for package '{packageId}' found that satisfies version range {versionRange}.");
        }

        return bestMatch;
    }

    /// <summary>
    /// Fetches package metadata, optionally bypassing the repository cache.
    /// </summary>
    private static async Task<List<IPackageSearchMetadata>> GetPackageMetadataAsync(
        PackageMetadataResource metadataResource, string packageId, bool noCache, CancellationToken cancellationToken,
        bool includePrerelease = false)
    {
        using SourceCacheContext cacheContext = new();
        cacheContext.NoCache = noCache;
        cacheContext.DirectDownload = noCache;

        IEnumerable<IPackageSearchMetadata>? metadata = await metadataResource.GetMetadataAsync(
            packageId, includePrerelease, includeUnlisted: false, cacheContext,
            NullLogger.Instance, cancellationToken);

        return metadata?.ToList() ?? new List<IPackageSearchMetadata>();
    }

    /// <summary>
    /// Finds the most compatible dependency group from a set of dependency groups based on the target framework.
    /// </summary>
    private PackageDependencyGroup? GetCompatibleDependencyGroup(IEnumerable<PackageDependencyGroup> dependencyGroups, NuGetFramework targetNugetFramework)
    {
        List<PackageDependencyGroup> compatibleGroups = dependencyGroups
            .Where((PackageDependencyGroup g) => g.TargetFramework == null || g.TargetFramework.IsAny || DefaultCompatibilityProvider.Instance.IsCompatible(targetNugetFramework, g.TargetFramework))
            .ToList();

        if (!compatibleGroups.Any())
        {
            return null;
        }

        List<PackageDependencyGroup> specificGroups = compatibleGroups.Where((PackageDependencyGroup g) => g.TargetFramework != null && !g.TargetFramework.IsAny).ToList();

        if (specificGroups.Any())
        {
            FrameworkReducer reducer = new();
            // GetNearest picks the closest group; a group with no framework or "any" is used only
            // when there is no specific match.
            NuGetFramework? bestFramework = reducer.GetNearest(targetNugetFramework, specificGroups.Select((PackageDependencyGroup g) => g.TargetFramework));
            return specificGroups.FirstOrDefault((PackageDependencyGroup g) => g.TargetFramework.Equals(bestFramework));
        }

        // Every compatible group is framework-agnostic here, so the first is taken.
        return compatibleGroups.First();
    }

    /// <summary>
    /// Processes a package: downloads, extracts assemblies and recursively processes dependencies.
    /// </summary>
    private async Task ProcessPackageAsync(
        string packageId, NuGetVersion version, string targetFramework, HashSet<string> processed, List<string> assemblies, CancellationToken token)
    {
        _logger.LogDebug("Processing package {PackageId} Version {Version}...", packageId, version);

        // The key includes the version, so the same id at two versions is processed twice and both
        // sets of assemblies are returned.
        string packageKey = $"{packageId}/{version}";
        if (processed.Contains(packageKey))
        {
            // Avoid re-processing the same package.
            return;
        }

        // Marked before recursing, so a dependency cycle stops on its second visit instead of
        // recursing without end.
        processed.Add(packageKey);

        PackageIdentity identity = new(packageId, version);
        NuGetFramework framework = NuGetFramework.ParseFolder(targetFramework);

        // Target folder of the extracted package.
        string versionFolderName = $"{packageId}.{version}";
        string extractPath = Path.Combine(_packagesFolder, versionFolderName);

        using (DownloadResourceResult result = await DownloadWithRetryAsync(identity, token).ConfigureAwait(false))
        {
            // Extract the package to a temp folder and move it into place, so a
            // half-extracted package is never observed in the final folder.
            await ExtractPackageAsync(result, extractPath, token).ConfigureAwait(false);

            // Collect assemblies from this package.
            List<string> libFiles = CollectAssemblies(extractPath, framework);

            // Only packages with DLLs under lib/ or runtimes/ trigger a forced re-extract;
            // analyzer-only or build-only packages legitimately yield nothing.
            if (libFiles.Count == 0 && PackageShipsAssemblies(result.PackageReader))
            {
                // Last-resort recovery: a package that ships assemblies should yield
                // some after extraction, so re-extract.
                _logger.LogWarning(
                    "No assemblies found in extracted package {PackageId} {Version} at {Path}. Re-extracting...",
                    packageId, version, extractPath);
                await ExtractPackageAsync(result, extractPath, token, force: true).ConfigureAwait(false);
                libFiles = CollectAssemblies(extractPath, framework);

                // Warn only when assemblies still stay away after the forced re-extract.
                if (libFiles.Count == 0)
                {
                    _logger.LogWarning(
                        "Package {PackageId} {Version} ships assemblies but none are compatible with {Framework}.",
                        packageId, version, targetFramework);
                }
            }

            assemblies.AddRange(libFiles);

            // Recursively process dependencies.
            IEnumerable<PackageDependencyGroup> dependencyGroups = result.PackageReader.NuspecReader.GetDependencyGroups();
            PackageDependencyGroup? compatibleGroup = GetCompatibleDependencyGroup(dependencyGroups, framework);

            if (compatibleGroup != null)
            {
                foreach (PackageDependency dep in compatibleGroup.Packages)
                {
                    // Reuse the metadata-resolution logic to resolve each dependency's requested range to a concrete version.
                    NuGetVersion? bestDependencyVersion = await GetBestVersionForDependencyAsync(dep.Id, dep.VersionRange, targetFramework, token);
                    // The null-forgiving operator is used because the resolver throws instead of
                    // returning null.
                    await ProcessPackageAsync(dep.Id, bestDependencyVersion!, targetFramework, processed, assemblies, token);
                }
            }
        }
    }

    /// <summary>
    /// Downloads a package's .nupkg, retrying transient failures.
    /// </summary>
    private async Task<DownloadResourceResult> DownloadWithRetryAsync(PackageIdentity identity, CancellationToken token)
    {
        DownloadResource downloadResource = await _repository.GetResourceAsync<DownloadResource>(token).ConfigureAwait(false);

        Exception? lastError = null;
        for (int attempt = 1; attempt <= DownloadRetryCount; attempt++)
        {
            token.ThrowIfCancellationRequested();

            DownloadResourceResult? result = null;
            try
            {
                using SourceCacheContext cacheContext = new();
                // The first attempt may use the local HTTP cache; later attempts bypass it in case
                // the cached package is what failed.
                cacheContext.NoCache = attempt > 1;
                cacheContext.DirectDownload = attempt > 1;

                result = await downloadResource.GetDownloadResourceResultAsync(
                    identity,
                    new PackageDownloadContext(cacheContext, _packagesFolder, cacheContext.DirectDownload),
                    _packagesFolder,
                    NullLogger.Instance,
                    token).ConfigureAwait(false);

                if (result.Status == DownloadResourceResultStatus.Available && result.PackageStream != null && result.PackageReader != null)
                {
                    return result;
                }

                lastError = new Exception($"Package '{identity.Id}' version '{identity.Version}' could not be downloaded (status: {result.Status}).");
                result.Dispose();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown at once and never counted as a failed attempt.
                throw;
            }
            catch (Exception ex)
            {
                result?.Dispose();
                lastError = ex;
            }

            _logger.LogWarning(
                lastError, "Download attempt {Attempt}/{Max} for {PackageId} {Version} failed.",
                attempt, DownloadRetryCount, identity.Id, identity.Version);

            if (attempt < DownloadRetryCount)
            {
                // Waits 500 ms, then 1000 ms, and never sleeps after the last of the three
                // attempts.
                await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), token).ConfigureAwait(false);
            }
        }

        // The last attempt's exception or status failure becomes the inner exception.
        throw new Exception($"Package '{identity.Id}' version '{identity.Version}' could not be downloaded after {DownloadRetryCount} attempts.", lastError);
    }

    /// <summary>
    /// Extracts the package into <paramref name="extractPath"/>. Extraction happens
    /// into a temporary folder which is then moved into place, so a concurrent
    /// reader can never observe a partially extracted package. The completion
    /// marker is written as the last step; a folder without it is re-extracted.
    /// </summary>
    private async Task ExtractPackageAsync(DownloadResourceResult result, string extractPath, CancellationToken token, bool force = false)
    {
        string markerPath = Path.Combine(extractPath, CompletionMarkerFileName);

        // Serializes all extractions (see ExtractionLock).
        await ExtractionLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A forced call always re-extracts, even when the marker is present;
            // ProcessPackageAsync forces it when a package that ships DLLs yields none.
            if (!force && IsExtractionComplete(extractPath, markerPath))
            {
                return;
            }

            if (Directory.Exists(extractPath))
            {
                _logger.LogWarning("Removing incomplete package folder {Path} for re-extraction.", extractPath);
                // Deletion fails when another process holds files open; the folder is then patched
                // in place instead of replaced, and ExtractInPlace keeps any locked file whose
                // size matches the archive entry.
                if (!TryDeleteDirectory(extractPath))
                {
                    // Files are locked (e.g. still loaded by a running process):
                    // repair the folder in place by writing the missing files.
                    _logger.LogWarning(
                        "Could not remove {Path} (files in use?). Extracting missing files in place.", extractPath);
                    ExtractInPlace(result.PackageStream, extractPath);
                    File.WriteAllText(markerPath, DateTime.UtcNow.ToString("O"));
                    return;
                }
            }

            // A fresh GUID suffix gives every attempt its own staging folder next to the target,
            // so two runs never share one and the later move stays on the same volume.
            string tempPath = extractPath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(tempPath);
                ExtractInPlace(result.PackageStream, tempPath);
                // The marker is written inside the staging folder before the move, so the final
                // folder either lacks the marker or arrives complete together with it.
                File.WriteAllText(Path.Combine(tempPath, CompletionMarkerFileName), DateTime.UtcNow.ToString("O"));

                if (!await TryMoveDirectoryAsync(tempPath, extractPath, token).ConfigureAwait(false))
                {
                    // A concurrent process may have completed the folder meanwhile.
                    if (IsExtractionComplete(extractPath, markerPath))
                    {
                        TryDeleteDirectory(tempPath);
                        return;
                    }

                    _logger.LogWarning(
                        "Could not move extracted package from {TempPath} to {Path}. Extracting in place instead.",
                        tempPath, extractPath);
                    TryDeleteDirectory(tempPath);
                    // From here the extraction is no longer atomic: files are written straight
                    // into the final folder, and the marker goes last so an interruption still
                    // leaves the folder flagged as incomplete.
                    Directory.CreateDirectory(extractPath);
                    ExtractInPlace(result.PackageStream, extractPath);
                    File.WriteAllText(markerPath, DateTime.UtcNow.ToString("O"));
                }
            }
            catch
            {
                // Any failure removes the staging folder and rethrows; the final folder is left as
                // it was.
                TryDeleteDirectory(tempPath);
                throw;
            }
        }
        finally
        {
            ExtractionLock.Release();
        }
    }

    /// <summary>
    /// Moves a directory, retrying on transient file locks (virus scanners, indexers).
    /// </summary>
    private async Task<bool> TryMoveDirectoryAsync(string sourcePath, string destinationPath, CancellationToken token)
    {
        const int attempts = 5;
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                // A destination that still exists, for example one left by a run that failed
                // between delete and move, is removed first, because Directory.Move does not
                // overwrite.
                if (Directory.Exists(destinationPath) && !TryDeleteDirectory(destinationPath))
                {
                    return false; // destination locked by another process
                }

                Directory.Move(sourcePath, destinationPath);
                return true;
            }
            catch (IOException ex) when (attempt < attempts)
            {
                _logger.LogDebug(ex, "Move attempt {Attempt}/{Max} from {Source} to {Destination} failed.", attempt, attempts, sourcePath, destinationPath);
            }
            catch (UnauthorizedAccessException ex) when (attempt < attempts)
            {
                _logger.LogDebug(ex, "Move attempt {Attempt}/{Max} from {Source} to {Destination} failed.", attempt, attempts, sourcePath, destinationPath);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }

            // Back-off grows linearly at 200 ms, 400 ms, 600 ms and 800 ms; the fifth failure
            // returns false through the unfiltered catch blocks.
            await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt), token).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>
    /// Extracts all entries of the package stream into <paramref name="destination"/>,
    /// keeping locked existing files that already have the same size (in-place repair).
    /// </summary>
    private static void ExtractInPlace(Stream packageStream, string destination)
    {
        if (packageStream.CanSeek)
        {
            // Rewound before and after reading, because the same stream is read again by a forced
            // re-extract and by the in-place fallback.
            packageStream.Seek(0, SeekOrigin.Begin);
        }

        using ZipArchive archive = new(packageStream, ZipArchiveMode.Read, leaveOpen: true);

        string rootPath = Path.GetFullPath(destination + Path.DirectorySeparatorChar);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name)) // directory entries
            {
                continue;
            }

            // Zip entry names in a package are URI-escaped, so they are unescaped before being
            // mapped to a local path.
            string relativePath = Uri.UnescapeDataString(entry.FullName).Replace('/', Path.DirectorySeparatorChar);
            string entryPath = Path.GetFullPath(Path.Combine(destination, relativePath));
            // The comparison is case-insensitive, which on a case-sensitive file system also
            // accepts a prefix that differs only in case. Entries that resolve outside the
            // destination, such as "../x.dll", are skipped without an error.
            if (!entryPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                continue; // path traversal guard
            }

            Directory.CreateDirectory(Path.GetDirectoryName(entryPath)!);
            try
            {
                entry.ExtractToFile(entryPath, overwrite: true);
            }
            catch (IOException)
            {
                // Existing file is locked by another process (e.g. a running host);
                // keep it if sizes match, otherwise surface the error.
                if (File.Exists(entryPath) && new FileInfo(entryPath).Length == entry.Length)
                {
                    continue;
                }

                throw;
            }
        }

        if (packageStream.CanSeek)
        {
            packageStream.Seek(0, SeekOrigin.Begin);
        }
    }

    private static bool IsExtractionComplete(string extractPath, string markerPath) =>
        Directory.Exists(extractPath) && File.Exists(markerPath) &&
        Directory.EnumerateFileSystemEntries(extractPath).Skip(1).Any();

    /// <summary>
    /// Deletes a directory recursively. Returns false when
    /// files are still locked by another process.
    /// </summary>
    private bool TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }

            return !Directory.Exists(path);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to delete directory {Path}.", path);
            return false;
        }
    }

    /// <summary>
    /// Checks whether the package ships any managed/native assemblies at all,
    /// independent of the target framework (analyzer or build-time packages only
    /// carry e.g. tools/ or analyzers/ folders and must not be re-extracted).
    /// </summary>
    private static bool PackageShipsAssemblies(PackageReaderBase reader)
    {
        try
        {
            return reader.GetFiles().Any(static f =>
                f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                && (f.StartsWith("lib/", StringComparison.OrdinalIgnoreCase)
                    || f.StartsWith("runtimes/", StringComparison.OrdinalIgnoreCase)));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Collects all assembly files from compatible framework folders within the extracted package.
    /// </summary>
    private List<string> CollectAssemblies(string extractPath, NuGetFramework framework)
    {
        List<string> assemblyFolders = new();

        // Collect runtime-specific assemblies.
        CollectAssemblyFolders(extractPath, framework, assemblyFolders);

        // Get all DLL files from the collected folders.
        List<string> assemblyPaths = new List<string>();
        foreach (string folder in assemblyFolders)
        {
            if (Directory.Exists(folder))
            {
                string[] files = Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories);
                // Directory.GetFiles already returns existing files; the filter also drops paths
                // removed during the scan.
                assemblyPaths.AddRange(files.Where(File.Exists));
            }
        }

        return assemblyPaths;
    }

    private ISettings GetSettings()
    {
        // Loaded first without a root so a working default is kept if the application-level load
        // throws.
        ISettings toReturn = Settings.LoadDefaultSettings(null, null, null);
        try
        {
            toReturn = Settings.LoadDefaultSettings(AppContext.BaseDirectory, null, new XPlatMachineWideSetting());
        }
        catch
        {
            _logger.LogWarning("Unable to load application nuget.config -> defaulting");
        }

        return toReturn;
    }

    private void CollectAssemblyFolders(string packageExtractPath, NuGetFramework targetNugetFramework, List<string> assemblyFolders)
    {
        bool foundRuntimeLibFolder = false;

        // Check for the existence of a 'runtimes' folder.
        string runtimesFolder = Path.Combine(packageExtractPath, "runtimes");
        if (Directory.Exists(runtimesFolder))
        {
            // Finds every "lib" folder at any depth under runtimes, e.g. runtimes/win-x64/lib; the
            // parent folder name is the runtime identifier.
            IEnumerable<string> runtimeLibFolders = Directory.GetDirectories(runtimesFolder, "lib", SearchOption.AllDirectories);
            foreach (string runtimeLibFolder in runtimeLibFolders)
            {
                DirectoryInfo? runtimeDir = Directory.GetParent(runtimeLibFolder);
                if (runtimeDir == null)
                {
                    continue;
                }

                string runtimeDirName = runtimeDir.Name.ToLowerInvariant();

                // Runtime identifiers are matched by substring, so "win" accepts win-x64 and
                // win-arm64 alike; on a platform other than these three, every runtime folder is
                // kept.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !runtimeDirName.Contains("win"))
                {
                    continue;
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && !(runtimeDirName.Contains("linux") || runtimeDirName.Contains("unix")))
                {
                    continue;
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && !(runtimeDirName.Contains("osx") || runtimeDirName.Contains("mac")))
                {
                    continue;
                }

                string? bestMatch = GetBestFrameworkFolder(runtimeLibFolder, targetNugetFramework);
                if (bestMatch != null)
                {
                    assemblyFolders.Add(bestMatch);
                    foundRuntimeLibFolder = true;
                }
            }
        }

        // If no runtime-specific folder is found, fallback to the 'lib' folder.
        if (!foundRuntimeLibFolder)
        {
            string libBaseFolder = Path.Combine(packageExtractPath, "lib");
            string? bestMatch = GetBestFrameworkFolder(libBaseFolder, targetNugetFramework);

            if (bestMatch != null)
            {
                assemblyFolders.Add(bestMatch);
            }
        }
    }

    private string? GetBestFrameworkFolder(string baseFolder, NuGetFramework targetNugetFramework)
    {
        if (!Directory.Exists(baseFolder))
        {
            return null;
        }

        string[] potentialFrameworkFolders = Directory.GetDirectories(baseFolder);
        List<(string Path, NuGetFramework Framework)> frameworkList = new();

        foreach (string folder in potentialFrameworkFolders)
        {
            // Only consider folders containing .dll files (including subdirectories).
            if (!Directory.EnumerateFiles(folder, "*.dll", SearchOption.AllDirectories).Any())
            {
                continue;
            }

            string folderName = Path.GetFileName(folder);
            NuGetFramework tfmFramework = NuGetFramework.ParseFolder(folderName);

            // Folder names that are not framework monikers parse as unsupported and are dropped.
            if (!tfmFramework.IsUnsupported)
            {
                frameworkList.Add((folder, tfmFramework));
            }
        }

        if (frameworkList.Count == 0)
        {
            return null;
        }

        // Filter using NuGet's FrameworkReducer for best compatibility.
        List<(string Path, NuGetFramework Framework)> compatibleFrameworks = frameworkList
            .Where(c => DefaultCompatibilityProvider.Instance.IsCompatible(targetNugetFramework, c.Framework))
            .ToList();

        if (compatibleFrameworks.Any())
        {
            FrameworkReducer reducer = new();
            NuGetFramework? bestFramework = reducer.GetNearest(targetNugetFramework, compatibleFrameworks.Select(c => c.Framework));
            return compatibleFrameworks.FirstOrDefault(c => c.Framework.Equals(bestFramework)).Path;
        }

        // Fallback: select framework with closest version.
        Version targetVersion = targetNugetFramework.Version;
        (string Path, NuGetFramework Framework) bestMatchScore = (null!, null!);
        double bestScore = double.MaxValue;

        foreach ((string Path, NuGetFramework Framework) frameworkTuple in frameworkList)
        {
            Version? tfmVersion = frameworkTuple.Framework.Version;
            if (tfmVersion != null)
            {
                // Scores a version as major plus minor/10, so 4.7 becomes 4.7 and 6.0 becomes 6.0;
                // a target of 6.0 picks the 4.7 folder at distance 1.3 over a 2.0 folder at 4.0.
                // Minor values of 10 or more overlap the next major, since 4.10 scores 5.0.
                double score = Math.Abs(tfmVersion.Major + (tfmVersion.Minor / 10.0) - (targetVersion.Major + (targetVersion.Minor / 10.0)));
                if (score < bestScore)
                {
                    bestScore = score;
                    bestMatchScore = frameworkTuple;
                }
            }
        }

        return bestMatchScore.Path;
    }
}
