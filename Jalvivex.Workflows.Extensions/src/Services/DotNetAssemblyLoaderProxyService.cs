/*
 * Loads assemblies by name or by file path, and hooks the current AppDomain's AssemblyResolve
 * event so that failed resolutions are searched for in registered hint directories. Hint
 * directories accumulate through AddHintPath, which is called directly or from the two load
 * methods. UpdateCache scans those directories recursively and rebuilds a map from DLL file name
 * to full paths. On a resolve event, the handler tries the application base directory, then that
 * map, then a direct recursive probe of the hint directories, and it caches what the probe finds.
 * The constructor attaches the handler, and Dispose detaches it, after which the load, cache and
 * attach methods throw ObjectDisposedException.
 */
using Jalvivex.Workflows.Contracts.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Extensions.Services
{
    public class DotNetAssemblyLoaderProxyService : IAssemblyLoaderService, IDisposable
    {
        /// <summary>
        /// Keys are DLL file names compared case-insensitively, and each value holds every full
        /// path found for that name. For example, "Foo.dll" maps to two paths if it sits in two
        /// scanned subfolders.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<string>> _assemblyFileCache;
        /// <summary>
        /// Holds directories, not files. AddHintPath turns file paths into their folder and skips
        /// case-insensitive duplicates before adding.
        /// </summary>
        private readonly ConcurrentBag<string> _hintPaths;
        private readonly ILogger<DotNetAssemblyLoaderProxyService> _logger;
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Prevents subscribing the handler twice, which would make it run twice per resolve
        /// request.
        /// </summary>
        private bool _isAttached;
        private bool _isDisposed;

        public DotNetAssemblyLoaderProxyService(
                                 ILoggerFactory loggerFactory = null) : base()
        {
            _hintPaths = new ConcurrentBag<string>();
            _assemblyFileCache = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // A null-logger default lets every logging call below run without null checks.
            _loggerFactory = loggerFactory ?? new NullLoggerFactory();
            _logger = _loggerFactory.CreateLogger<DotNetAssemblyLoaderProxyService>();

            // Attaching here means hint-path resolution works as soon as the instance exists. The
            // event keeps a reference to this instance until Dispose detaches it.
            AttachToResolver();
        }

        #region IAssemblyLoaderService Implementation

        /// <summary>
        /// Hint paths are registered before loading so that dependencies Assembly.Load cannot find
        /// can be supplied by the resolve handler. The load is synchronous and the returned task is
        /// already completed. An empty name also throws ArgumentNullException.
        /// </summary>
        public Task<Assembly> LoadAssemblyAsync(string assemblyName, IEnumerable<string>? hintPaths = null)
        {
            if (string.IsNullOrEmpty(assemblyName))
                throw new ArgumentNullException(nameof(assemblyName));

            if (_isDisposed)
                throw new ObjectDisposedException(nameof(DotNetAssemblyLoaderProxyService));

            // Add any provided hint paths
            if (hintPaths != null)
            {
                foreach (var path in hintPaths.Where(p => !string.IsNullOrEmpty(p)))
                {
                    AddHintPath(path);
                }
            }

            // A load failure is thrown from this call directly, not stored in the returned task.
            return Task.FromResult(Assembly.Load(assemblyName));
        }

        public Task<Assembly> LoadAssemblyFileAsync(string assemblyFile, IEnumerable<string>? hintPaths = null)
        {
            if (string.IsNullOrEmpty(assemblyFile))
                throw new ArgumentNullException(nameof(assemblyFile));

            if (_isDisposed)
                throw new ObjectDisposedException(nameof(DotNetAssemblyLoaderProxyService));

            // Add any provided hint paths
            if (hintPaths != null)
            {
                foreach (var path in hintPaths.Where(p => !string.IsNullOrEmpty(p)))
                {
                    AddHintPath(path);
                }
            }

            // The loaded file's own folder is not added as a hint path unless the caller includes
            // it in hintPaths.
            return Task.FromResult(Assembly.LoadFrom(assemblyFile));
        }

        /// <summary>
        /// Builds a complete index ahead of time, whereas ProbeHintPaths searches the disk on each
        /// request. Directories that do not exist are dropped. Trimming the trailing separator
        /// makes "C:\libs\" and "C:\libs" a single entry in the case-insensitive set.
        /// </summary>
        public void UpdateCache(IEnumerable<string>? hintPaths = null)
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(DotNetAssemblyLoaderProxyService));

            // Combine explicit hint paths with stored hint paths
            var allPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (hintPaths != null)
            {
                foreach (var path in hintPaths.Where(Directory.Exists)
                                              .Select(p => p.TrimEnd(Path.DirectorySeparatorChar)))
                {
                    allPaths.Add(path);
                }
            }

            // Add stored hint paths
            foreach (var path in _hintPaths.Where(Directory.Exists)
                                           .Select(p => p.TrimEnd(Path.DirectorySeparatorChar)))
            {
                allPaths.Add(path);
            }

            // With no usable directories, the existing cache is left untouched instead of being
            // emptied.
            if (allPaths.Count == 0)
            {
                return;
            }

            try
            {
                // Parallel directory scanning
                var foundAssemblies = new ConcurrentBag<string>();

                // Each directory is scanned on its own worker. A failure in one directory is
                // logged and does not stop the others from contributing files.
                Parallel.ForEach(allPaths, path =>
                {
                    try
                    {
                        var files = Directory.GetFiles(path, "*.dll", SearchOption.AllDirectories);

                        foreach (var file in files)
                        {
                            foundAssemblies.Add(file);
                        }
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        _logger.LogWarning(ex, "Access denied while scanning directory: {Path}", path);
                    }
                    catch (DirectoryNotFoundException)
                    {
                        _logger.LogWarning("Directory not found: {Path}", path);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error scanning directory: {Path}", path);
                    }
                });

                // The new map is built separately and then copied in, so the shared cache changes
                // only after scanning is complete.
                var newCache = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

                // Group by file name
                var groupedFiles = foundAssemblies.GroupBy(Path.GetFileName);

                foreach (var group in groupedFiles)
                {
                    if (!string.IsNullOrEmpty(group.Key))
                    {
                        var fullPaths = group.ToList();
                        newCache.TryAdd(group.Key, fullPaths);
                    }
                }

                // Replace cache contents
                _assemblyFileCache.Clear();

                foreach (var kvp in newCache)
                {
                    _assemblyFileCache[kvp.Key] = kvp.Value;
                }

                // Log cache statistics
                _logger.LogInformation("Assembly cache updated: {CacheCount} entries from {DirectoryCount} directories",
                    _assemblyFileCache.Count, allPaths.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update assembly cache");
            }
        }

        /// <summary>
        /// A file path is reduced to its folder, and a path that does not exist is logged and
        /// ignored. After Dispose, this method returns silently instead of throwing.
        /// </summary>
        public void AddHintPath(string? hintPath)
        {
            if (string.IsNullOrEmpty(hintPath) || _isDisposed)
                return;

            string? directoryPath;

            if (File.Exists(hintPath))
            {
                // If it's a file path, extract the directory
                directoryPath = Path.GetDirectoryName(hintPath);
            }
            else if (Directory.Exists(hintPath))
            {
                directoryPath = hintPath;
            }
            else
            {
                _logger.LogDebug("Hint path doesn't exist: {HintPath}", hintPath);

                return;
            }

            // Avoid duplicates
            if (!string.IsNullOrEmpty(directoryPath) && !_hintPaths.Contains(directoryPath, StringComparer.OrdinalIgnoreCase))
            {
                _hintPaths.Add(directoryPath);

                _logger.LogDebug("Added hint path: {DirectoryPath}", directoryPath);
            }
        }

        /// <summary>
        /// Calling this again while already attached does nothing.
        /// </summary>
        public void AttachToResolver()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(DotNetAssemblyLoaderProxyService));

            if (!_isAttached)
            {
                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

                _isAttached = true;

                _logger.LogDebug("Attached to assembly resolver");
            }
        }

        /// <summary>
        /// Does not check for disposal, so it can be called after Dispose. It does nothing when the
        /// handler is not attached.
        /// </summary>
        public void DetachFromResolver()
        {
            if (_isAttached)
            {
                AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;

                _isAttached = false;

                _logger.LogDebug("Detached from assembly resolver");
            }
        }

        #endregion IAssemblyLoaderService Implementation

        #region IDisposable Implementation

        public void Dispose()
        {
            // A second Dispose call does nothing.
            if (!_isDisposed)
            {
                DetachFromResolver();

                _isDisposed = true;
            }
        }

        #endregion IDisposable Implementation

        #region Private Methods

        private Assembly? OnAssemblyResolve(object? sender, ResolveEventArgs args)
        {
            if (args?.Name == null)
                return null;

            var asmName = new AssemblyName(args.Name);
            var asmFileName = asmName.Name + ".dll";

            // The application base directory is tried first. If the file exists there, the cache
            // and hint paths are never consulted.
            var asmFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, asmFileName);

            // Check if file exists directly
            if (!File.Exists(asmFile))
            {
                try
                {
                    // Try cache first
                    if (_assemblyFileCache.TryGetValue(asmFileName, out var paths) && paths.Count > 0)
                    {
                        // Find first existing path from cache
                        asmFile = paths.FirstOrDefault(File.Exists);

                        if (string.IsNullOrEmpty(asmFile))
                        {
                            _logger.LogWarning("All cached paths for assembly {AssemblyFileName} are invalid", asmFileName);

                            return null;
                        }
                    }
                    else
                    {
                        // Try hint paths directly
                        asmFile = ProbeHintPaths(asmFileName);
                        if (string.IsNullOrEmpty(asmFile))
                        {
                            _logger.LogDebug("Assembly {AssemblyFileName} not found in cache or hint paths.", asmFileName);

                            return null;
                        }

                        // Cache the discovery for future use
                        _assemblyFileCache[asmFileName] = [asmFile];
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    _logger.LogError(ex, "Access denied while searching for assembly: {AssemblyFileName}", asmFileName);

                    return null;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error while searching for assembly: {AssemblyFileName}", asmFileName);

                    return null;
                }
            }

            // Load assembly if file exists
            if (File.Exists(asmFile))
            {
                _logger.LogInformation("Loading assembly {AssemblyPath}", asmFile);

                try
                {
                    // Load errors are logged and turned into a null result, so no exception
                    // escapes from the event handler.
                    return Assembly.LoadFrom(asmFile);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to load assembly: {AssemblyPath}", asmFile);
                }
            }

            return null;
        }

        /// <summary>
        /// Walks the hint directories in bag order, which is not fixed, and returns the first match
        /// in the first directory that has one. Errors for one directory are logged at debug level
        /// and the search moves on to the next directory.
        /// </summary>
        private string? ProbeHintPaths(string assemblyFileName)
        {
            // Search in hint paths directly
            foreach (var hintDir in _hintPaths.Where(Directory.Exists))
            {
                try
                {
                    var potentialPath = Directory.EnumerateFiles(hintDir, assemblyFileName, SearchOption.AllDirectories)
                                                 .FirstOrDefault();

                    if (!string.IsNullOrEmpty(potentialPath))
                    {
                        return potentialPath;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error probing hint path {HintPath} for {AssemblyFileName}", hintDir, assemblyFileName);
                }
            }

            return null;
        }

        #endregion Private Methods
    }
}
