/*
 * Downloads a NuGet package with its dependency graph into a local folder and returns the
 * directories holding its assemblies for one target framework. GetNugetPackageAsync builds a
 * repository list, has GetPackageDependencies walk the dependency graph into a shared set, lets
 * NuGet's resolver choose one version per id, then extracts only packages not already on disk and
 * collects the folders of their best-matching lib and framework items. SearchForPackagesAsync
 * separately queries one feed from the NuGet configuration for at most ten matches.
 */
using Jalvivex.Workflows.Contracts.Extensions;
using Microsoft.Extensions.Logging;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Packaging.Signing;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Resolver;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Extensions.Services
{
    [Obsolete]
    public class NugetPackageService : INugetPackageService
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        /// <summary>
        /// When null, each call uses a ".packages" folder under AppContext.BaseDirectory; the
        /// folder serves both as an extra feed and as the extraction target.
        /// </summary>
        private readonly string _nugetPackageFolder;

        // Standard: AppContext.BaseDirectory + "\.packages"

        public NugetPackageService(ILoggerFactory loggerFactory, string nugetPackageFolder = null)
        {
            _nugetPackageFolder = nugetPackageFolder;
            _logger = loggerFactory.CreateLogger<NugetPackageService>();
        }

        /// <summary>
        /// Returns distinct directories, or an empty list when no repository knows the root
        /// package; version must parse as a NuGet version, otherwise NuGetVersion.Parse throws
        /// before anything is resolved.
        /// </summary>
        public async Task<IEnumerable<string>> GetNugetPackageAsync(string packageName, string version, string targetFramework = null, string packageSource = "https://api.nuget.org/v3/index.json")
        {
            targetFramework = targetFramework ?? AppContext.TargetFrameworkName;

            // Define folder where files will be saved
            var packageFolder = _nugetPackageFolder ?? Path.Combine(AppContext.BaseDirectory, ".packages");

            _logger.LogInformation($"Start resolving package '{packageName}' Version '{version}' for target framework '{targetFramework}'...");

            var installDirectories = new List<string>();

            var packageId = packageName;
            // nuget.config files are looked up from the application directory upwards, then the
            // user's and the machine's NuGet configuration, so which feeds are enabled depends on
            // the deployed files and the machine, not the working directory.
            var settings = Settings.LoadDefaultSettings(AppContext.BaseDirectory);

            // Order matters: enabled configured feeds come first, then the local folder, then
            // packageSource, and the first repository that resolves an identity becomes that
            // package's Source for downloading.
            var repositories = new PackageSourceProvider(settings)
                .LoadPackageSources()
                .Where(source => source.IsEnabled)
                .Select(source => Repository.Factory.GetCoreV3(source.Source))
                .ToList();

            // A local folder passed to GetCoreV3 acts as a file feed, so packages extracted by
            // earlier calls can be resolved without network access.
            repositories.Add(Repository.Factory.GetCoreV3(packageFolder));
            // If this feed is also configured it is queried twice, which only repeats lookups
            // because the set below ignores identities it already holds.
            repositories.Add(Repository.Factory.GetCoreV3(packageSource ?? "https://api.nuget.org/v3/index.json"));

            // Parse accepts both full names such as ".NETCoreApp,Version=v8.0" and short folder
            // names such as "net8.0".
            var framework = NuGetFramework.Parse(targetFramework);

            using (var cacheContext = new SourceCacheContext())
            {
                // The identity comparer matches id ignoring case plus version, so each id/version
                // pair is stored once whichever feed reported it.
                var availablePackages = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);

                var packageVersion = NuGetVersion.Parse(version);
                _logger.LogInformation($"Resolving package '{packageName}' Version '{packageVersion}' for target framework '{targetFramework}'...");
                await GetPackageDependencies(new PackageIdentity(packageId, packageVersion),
                    framework, cacheContext, NullLogger.Instance, repositories, availablePackages);

                if (!availablePackages.Any())
                {
                    return installDirectories;
                }
                _logger.LogInformation($"Package found! - '{packageName}' Version '{version}' for target framework '{targetFramework}'");

                // Lowest behaviour, with the root id as the only target and no preferred,
                // installed or locked packages, makes the resolver pick from availablePackages
                // alone.
                var resolverContext = new PackageResolverContext(
                    DependencyBehavior.Lowest,
                    new[] { packageId },
                    Enumerable.Empty<string>(),
                    Enumerable.Empty<PackageReference>(),
                    Enumerable.Empty<PackageIdentity>(),
                    availablePackages,
                    repositories.Select(s => s.PackageSource),
                    NullLogger.Instance);

                var resolver = new PackageResolver();
                // Resolve yields bare identities; Single maps each back to its dependency info,
                // which carries the Source repository needed for download, and the set guarantees
                // exactly one match.
                var packagesToInstall = resolver.Resolve(resolverContext, CancellationToken.None)
                    .Select(p => availablePackages.Single(
                        x => PackageIdentityComparer.Default.Equals(x, p)));

                // Side-by-side paths put each package under an "Id.Version" folder, so
                // GetInstalledPath finds exactly this version and returns null when it has not
                // been extracted.
                var pathResolver = new PackagePathResolver(packageFolder, useSideBySidePaths: true);
                // Defaultv3 keeps the nupkg and nuspec next to the extracted files, XML docs are
                // skipped, and the client policy from settings governs signature checks.
                var extractionContext = new PackageExtractionContext(
                    PackageSaveMode.Defaultv3,
                    XmlDocFileSaveMode.None,
                    ClientPolicyContext.GetClientPolicy(settings, NullLogger.Instance),
                    NullLogger.Instance);

                // ToArray runs the resolver query once before the loop starts awaiting downloads.
                foreach (var packageToInstall in packagesToInstall.ToArray())
                {
                    _logger.LogInformation($"Installing package '{packageToInstall.Id}' ...");
                    PackageReaderBase packageReader;
                    DownloadResourceResult downloadResult = null;
                    var installedPath = pathResolver.GetInstalledPath(packageToInstall);
                    if (installedPath == null)
                    {
                        _logger.LogInformation($"Package '{packageToInstall.Id}' not found, installing...");
                        try
                        {
                            var downloadResource = await packageToInstall.Source.GetResourceAsync<DownloadResource>(CancellationToken.None);
                            downloadResult = await downloadResource.GetDownloadResourceResultAsync(
                                packageToInstall,
                                new PackageDownloadContext(cacheContext),
                                packageFolder, // package folder where package is downloaded to
                                NullLogger.Instance, // The Null Logger prevents excessive log messages from being displayed
                                CancellationToken.None);

                            await PackageExtractor.ExtractPackageAsync(
                                downloadResult.PackageSource,
                                downloadResult.PackageStream,
                                pathResolver,
                                extractionContext,
                                CancellationToken.None);

                            packageReader = downloadResult.PackageReader;
                            // Read again after extraction so installedPath points at the newly
                            // created folder.
                            installedPath = pathResolver.GetInstalledPath(packageToInstall);
                        }
                        catch (Exception e)
                        {
                            // A failed download or extraction is logged and that package is
                            // skipped, so its directories are missing from the result while the
                            // remaining packages are still processed.
                            _logger.LogWarning(e, $"Unable to download and extract {packageToInstall.Id}");
                            downloadResult?.Dispose();
                            continue;
                        }
                    }
                    else
                    {
                        _logger.LogInformation($"Package '{packageToInstall.Id}' already installed. Skipping...");
                        // An existing folder is read directly, without contacting any feed.
                        packageReader = new PackageFolderReader(installedPath);
                    }

                    var frameworkReducer = new FrameworkReducer();
                    var items = packageReader.GetLibItems();
                    var arr = items as FrameworkSpecificGroup[] ?? items.ToArray();
                    // GetNearest picks the most compatible group, e.g. target net8.0 with groups
                    // net6.0 and netstandard2.0 gives net6.0; null means no compatible group and
                    // no directories added.
                    NuGetFramework nearest = frameworkReducer.GetNearest(framework, arr.Select(x => x.TargetFramework));
                    if (nearest != null)
                    {
                        var assemblies = arr
                            .Where(x => x.TargetFramework.Equals(nearest))
                            .SelectMany(x => x.Items)
                            .ToArray();

                        // Add all DLL's Directory
                        foreach (var dll in assemblies)
                        {
                            // Items are package-relative paths such as "lib/net6.0/Foo.dll",
                            // giving installedPath/lib/net6.0; several DLLs in one folder add
                            // repeats that are removed at the end.
                            installDirectories.Add(Path.Combine(installedPath, Path.GetDirectoryName(dll)));
                        }

                        _logger.LogDebug(string.Join("\n", assemblies));
                    }

                    // Framework items name framework assemblies rather than files, so a bare name
                    // has an empty directory part and Path.Combine yields installedPath itself.
                    var items2 = packageReader.GetFrameworkItems();
                    nearest = frameworkReducer.GetNearest(framework, items2.Select(x => x.TargetFramework));
                    if (nearest != null)
                    {
                        var assemblies = items2.Where(x => x.TargetFramework.Equals(nearest))
                            .SelectMany(x => x.Items).ToArray();

                        // Add all DLL's Directory
                        foreach (var dll in assemblies)
                        {
                            installDirectories.Add(Path.Combine(installedPath, Path.GetDirectoryName(dll)));
                        }

                        _logger.LogDebug(string.Join("\n", assemblies));
                    }

                    // Readers and download results are disposed per package so streams are not
                    // held across the loop.
                    packageReader.Dispose();
                    downloadResult?.Dispose();
                }
            }

            // Null entries are dropped and duplicates removed while keeping first-seen order.
            return installDirectories.Where(x => x != null).Distinct().ToList();
        }

        /// <summary>
        /// Returns the search metadata as plain objects: the first ten hits, with prerelease
        /// versions excluded by SearchFilter(false).
        /// </summary>
        public async Task<IEnumerable<object>> SearchForPackagesAsync(string id, string source = null, CancellationToken cancellationToken = default)
        {
            var packageSettings = Settings.LoadDefaultSettings(AppContext.BaseDirectory);

            var packageSourceProvider = new PackageSourceProvider(packageSettings);

            // The source argument is matched against both the feed URL and the feed name, ignoring
            // case; a null source takes the first enabled feed.
            var pkgSource = packageSourceProvider
                .LoadPackageSources()
                .FirstOrDefault(s =>
                    (source == null && s.IsEnabled) ||
                    StringComparer.OrdinalIgnoreCase.Equals(s.Source, source) ||
                    StringComparer.OrdinalIgnoreCase.Equals(s.Name, source));

            // Also reached when source is null and no feed is enabled; a feed named or addressed
            // explicitly matches even when disabled.
            if (pkgSource == null)
            {
                throw new InvalidOperationException(
                    $"Feed '{source}' nicht in der nuget.config gefunden.");
            }

            // The repository is built from the matched configured source, so its settings come
            // from nuget.config rather than a bare URL.
            var sourceRepositoryProvider = new SourceRepositoryProvider(packageSourceProvider, Repository.Provider.GetCoreV3());

            var repo = sourceRepositoryProvider.CreateRepository(pkgSource);
            var resource = await repo.GetResourceAsync<PackageSearchResource>(cancellationToken);

            NuGet.Common.ILogger logger = NullLogger.Instance;
            return await resource.SearchAsync(id, new SearchFilter(false), 0, 10, logger, cancellationToken);
        }

        private static IEnumerable<string> GetRunningFramework()
        {
            return new List<string> { AppContext.TargetFrameworkName, ".NETStandard,Version=v2.0" };
        }

        /// <summary>
        /// Fills availablePackages with the package and, recursively, its dependencies as found in
        /// every repository; the set doubles as the visited list.
        /// </summary>
        private async Task GetPackageDependencies(PackageIdentity package, NuGetFramework framework, SourceCacheContext cacheContext, NuGet.Common.ILogger logger, IEnumerable<SourceRepository> repositories, ISet<SourcePackageDependencyInfo> availablePackages)
        {
            // Stops on identities already collected, which ends dependency cycles and avoids
            // resolving shared dependencies twice.
            if (availablePackages.Contains(package)) return;

            foreach (var sourceRepository in repositories)
            {
                var dependencyInfoResource = await sourceRepository.GetResourceAsync<DependencyInfoResource>();
                // ResolvePackage yields null when this repository lacks the identity, and the next
                // repository is tried.
                var dependencyInfo = await dependencyInfoResource.ResolvePackage(package, framework, cacheContext, logger, CancellationToken.None);
                if (dependencyInfo != null)
                {
                    // If another repository already added this identity, Add keeps the earlier
                    // entry, but the dependency loop still runs and its recursive calls return at
                    // once for visited packages.
                    availablePackages.Add(dependencyInfo);
                    foreach (var dependency in dependencyInfo.Dependencies)
                    {
                        // Each dependency is resolved only at its range's lowest version, which is
                        // the version Lowest resolution later prefers; a range without a lower
                        // bound uses the best match this source offers.
                        var dependencyVersion = dependency.VersionRange.MinVersion;
                        if (dependencyVersion == null)
                        {
                            var candidates = await dependencyInfoResource.ResolvePackages(dependency.Id, framework, cacheContext, logger, CancellationToken.None);
                            dependencyVersion = dependency.VersionRange.FindBestMatch(candidates.Select(c => c.Version));
                            // No version on this source satisfies the range, so the dependency is
                            // left out of the set rather than raising an error.
                            if (dependencyVersion == null) continue;
                        }
                        await GetPackageDependencies(new PackageIdentity(dependency.Id, dependencyVersion), framework, cacheContext, logger, repositories, availablePackages);
                    }
                }
            }
        }
    }
}
