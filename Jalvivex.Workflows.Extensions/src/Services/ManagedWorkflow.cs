/*
 * Keeps one workflow together with a ManagedWorkflowContainer that carries the workflow JSON, the
 * referenced assembly paths, embedded assembly bytes and a package list. Save serializes the
 * container to JSON, deflates it and prefixes a fixed 18-byte header. Load and CreateFrom reverse
 * that through ReadContainerJson, which also accepts raw JSON with no header. Load restores
 * packages and extracts embedded assemblies into a folder under the application base directory
 * before it parses the workflow JSON. The fields _workflow and _managedWorkflowContainer are set
 * by CreateNew, CreateFrom or Load and are then read by Save, StartAsync and the properties, so
 * one of those must run first.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Dto;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;

namespace Jalvivex.Workflows.Extensions.Services
{
    /// <summary>
    /// Holds at most one workflow and one container at a time; each CreateNew, CreateFrom or Load
    /// call replaces both fields, so an earlier workflow is dropped without being disposed here.
    /// </summary>
    public sealed class ManagedWorkflow : IDisposable, IManagedWorkflow
    {
        // ── Container binary format ────────────────────────────────────
        //   [magic : 10 bytes "BWAURORAWF"]
        //   [format version : 4 bytes]  (System.Version: Major.Minor.Build.Revision)
        //   [payload length : 4 bytes]  (Int32, little endian)
        //   [payload        : Deflate-compressed UTF-8 JSON]
        // Files lacking the magic prefix are treated as raw (legacy) JSON.
        private const string Magic = "BWAURORAWF";
        /// <summary>
        /// Written into every saved header, and its Major component is the highest Major that
        /// ReadCompressedContainer accepts.
        /// </summary>
        private static readonly System.Version _containerFormatVersion = ManagedWorkflowContainer.CurrentContainerVersion;
        private static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes(Magic);
        private const int FormatVersionLength = 4;
        /// <summary>
        /// 10 magic bytes plus 4 version bytes plus a 4-byte length gives 18, so the magic sits at
        /// bytes 0–9, the version at 10–13, the length at 14–17 and the payload starts at byte 18.
        /// </summary>
        private static readonly int HeaderLength = MagicBytes.Length + FormatVersionLength + sizeof(int);

        private readonly IAssemblyLoaderService _assemblyLoaderService;
        // Serializes only the assembly cache/load critical sections; everything else runs in parallel.
        private readonly object _assemblyLoaderPadLock = new();
        /// <summary>
        /// Unique per instance; it forms the name of the temp folder JALVIVEX_&lt;id&gt; that
        /// Dispose removes.
        /// </summary>
        private readonly Guid _managerInstanceId = Guid.NewGuid();

        private ManagedWorkflowContainer _managedWorkflowContainer;
        private readonly ILogger<ManagedWorkflow> _logger;
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Guards directory creation and file writes in ExtractEmbeddedAssembly; it is separate
        /// from _assemblyLoaderPadLock.
        /// </summary>
        private readonly object _padLock = new();
        /// <summary>
        /// Used as the package folder whenever a caller passes null for nugetPackageFolder.
        /// </summary>
        private readonly string _standardPackageFolder = Path.Combine(AppContext.BaseDirectory, ".packages");
        private IWorkflow _workflow;

        /// <summary>
        /// The null logger factory is replaced with a NullLoggerFactory by the other constructor,
        /// so logging calls never need null checks.
        /// </summary>
        public ManagedWorkflow() : this(null, new DotNetAssemblyLoaderProxyService())
        {
        }

        public ManagedWorkflow(ILoggerFactory loggerFactory, IAssemblyLoaderService assemblyLoaderService)
        {
            // The assembly loader is mandatory because every load path goes through it, while the
            // logger factory is optional.
            _assemblyLoaderService = assemblyLoaderService ?? throw new ArgumentNullException(nameof(assemblyLoaderService));
            _loggerFactory = loggerFactory ?? new NullLoggerFactory();
            _logger = _loggerFactory.CreateLogger<ManagedWorkflow>();
        }

        public void Dispose()
        {
            // The workflow is disposed before the temp folder is removed, and any failure to
            // delete the folder is swallowed so Dispose does not throw.
            _workflow?.Dispose();
            var tempPath = Path.Combine(Path.GetTempPath(), $"JALVIVEX_{_managerInstanceId}");
            if (Directory.Exists(tempPath))
            {
                try { Directory.Delete(tempPath, true); }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Becomes true once CreateNew, CreateFrom or Load has assigned a workflow; Load assigns it
        /// only after assemblies are loaded and the JSON is parsed.
        /// </summary>
        public bool IsReady => _workflow != null;

        /// <summary>
        /// Set to true by StopAsync and reset to false at the start of each StartAsync call.
        /// </summary>
        public bool StopSignalReceived { get; private set; }

        public bool IsRunning => _workflow?.IsRunning ?? false;

        /// <summary>
        /// Reports false, rather than throwing, when there is no workflow or the workflow has no
        /// task.
        /// </summary>
        public bool HasError => _workflow?.Task?.HasError == true;

        public bool HasStarted => _workflow?.HasStarted ?? false;

        public string LastErrorMessage => _workflow?.Task?.LastErrorMessage;

        public string Name => _workflow?.Name;

        public Guid Id => _workflow?.Id ?? Guid.Empty;

        public Guid InstanceId => _workflow?.InstanceId ?? Guid.Empty;

        /// <summary>
        /// With no workflow the getter returns null and the setter drops the value.
        /// </summary>
        public IList<string> Tags
        {
            get => _workflow?.Tags;
            set
            {
                if (_workflow != null) _workflow.Tags = value;
            }
        }

        /// <summary>
        /// Builds a fresh Workflow with the given name and the shared logger factory; its container
        /// holds only metadata until Save fills in WorkflowData.
        /// </summary>
        public ManagedWorkflowContainer CreateNew(string name, string author = null, string description = null)
        {
            _workflow = new Workflow { Name = name };
            _workflow.UseLoggerFactory(_loggerFactory);
            var retVal = CreateContainer(author, description, _workflow);
            _managedWorkflowContainer = retVal;
            return retVal;
        }

        /// <summary>
        /// Adopts the caller's workflow as is; unlike the other overload, it does not attach the
        /// logger factory.
        /// </summary>
        public ManagedWorkflowContainer CreateNew(IWorkflow workflow, string author = null,
            string description = null)
        {
            _workflow = workflow ?? throw new ArgumentNullException(nameof(workflow));
            var retVal = CreateContainer(author, description, workflow);
            _managedWorkflowContainer = retVal;
            return retVal;
        }

        /// <summary>
        /// Pairs the supplied workflow with the container metadata decoded from containerData; the
        /// container's WorkflowData is not used to rebuild _workflow, and no assemblies are loaded.
        /// </summary>
        public ManagedWorkflowContainer CreateFrom(IWorkflow workflow, byte[] containerData)
        {
            _workflow = workflow ?? throw new ArgumentNullException(nameof(workflow));

            // Null arrays and zero-length arrays are both rejected.
            if (containerData is not { Length: > 0 })
                throw new ArgumentException(@"Invalid container data", nameof(containerData));

            var containerString = ReadContainerJson(containerData);

            var retVal = JsonConvert.DeserializeObject<ManagedWorkflowContainer>(containerString,
                Workflow.GetJsonSerializerSettings());
            if (retVal == null)
                throw new InvalidOperationException("Failed to deserialize workflow container");

            // Null collections are replaced with empty ones so Save can merge into
            // ReferencedAssemblies and read Packages without null checks.
            retVal.ReferencedAssemblies ??= new();
            retVal.AdditionalData ??= new();
            retVal.Packages ??= new();

            _managedWorkflowContainer = retVal;
            return retVal;
        }

        /// <summary>
        /// Steps run in a fixed order: decode and deserialize the container, load assemblies under
        /// the lock, then parse the workflow from WorkflowData so the task types it names can be
        /// resolved.
        /// </summary>
        public ManagedWorkflowContainer Load(byte[] data, bool restoreNugetPackages = false, string nugetPackageFolder = null)
        {
            if (data is not { Length: > 0 })
                throw new ArgumentException(@"Invalid container data", nameof(data));

            var containerString = ReadContainerJson(data);
            var settings = Workflow.GetJsonSerializerSettings();

            // Applied before deserializing, so the default folder is used whenever the caller
            // passes none.
            nugetPackageFolder ??= _standardPackageFolder;
            _managedWorkflowContainer = JsonConvert.DeserializeObject<ManagedWorkflowContainer>(containerString, settings);
            if (_managedWorkflowContainer == null)
                throw new InvalidOperationException("Failed to deserialize workflow container");

            // Workflow.Load needs the workflow bytes, so a container without them is rejected
            // before any assembly is loaded.
            if (_managedWorkflowContainer.WorkflowData == null)
                throw new InvalidOperationException("The workflow container does not contain workflow data.");

            // Serializes assembly loading with PrepareAssemblies on the same instance; other work
            // in Load runs without this lock.
            lock (_assemblyLoaderPadLock)
            {
                LoadReferencedAssemblies(_managedWorkflowContainer, restoreNugetPackages, nugetPackageFolder);
            }

            // WorkflowData holds UTF-8 JSON exactly as Save wrote it from _workflow.Save(false).
            _workflow = Workflow.Load(Encoding.UTF8.GetString(_managedWorkflowContainer.WorkflowData), _loggerFactory);
            _workflow.UseLoggerFactory(_loggerFactory);
            return _managedWorkflowContainer;
        }

        /// <summary>
        /// Runs the same assembly step as Load without touching _workflow; package restore defaults
        /// to true here but to false in Load.
        /// </summary>
        public void PrepareAssemblies(ManagedWorkflowContainer container,
            bool restoreNugetPackages = true,
            string nugetPackageFolder = null)
        {
            if (container is null)
                throw new ArgumentNullException(nameof(container));

            lock (_assemblyLoaderPadLock)
            {
                LoadReferencedAssemblies(container, restoreNugetPackages,
                    nugetPackageFolder ?? _standardPackageFolder);
            }
        }

        /// <summary>
        /// Returns <c>true</c> when <paramref name="data"/> is a compressed Jalvivex workflow
        /// container (see the binary format notes above), <c>false</c> for raw JSON.
        /// </summary>
        public static bool IsContainerData(byte[] data) => data != null && HasMagicPrefix(data);

        /// <summary>
        /// Returns the container JSON as UTF-8 text, transparently inflating compressed
        /// containers and passing through raw/legacy JSON unchanged.
        /// </summary>
        public static string ReadContainerJson(byte[] data)
        {
            // Data without the magic prefix is taken to be raw JSON and decoded as UTF-8 with no
            // further checks.
            if (!HasMagicPrefix(data))
                return Encoding.UTF8.GetString(data);

            return ReadCompressedContainer(data);
        }

        /// <summary>
        /// Compares the first 10 bytes one by one; an array shorter than the magic, or raw JSON
        /// whose first byte is '{', returns false.
        /// </summary>
        private static bool HasMagicPrefix(byte[] data)
        {
            if (data.Length < MagicBytes.Length)
                return false;

            for (var i = 0; i < MagicBytes.Length; i++)
            {
                if (data[i] != MagicBytes[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the header fields in the order Save writes them, then inflates only the declared
        /// payload slice.
        /// </summary>
        private static string ReadCompressedContainer(byte[] data)
        {
            if (data.Length < HeaderLength)
                throw new InvalidOperationException("Invalid container format: header is truncated.");

            // Skips the 10 magic bytes already matched by HasMagicPrefix.
            var offset = MagicBytes.Length;

            // Each of the four bytes becomes one version component; bytes 1, 0, 0, 0 give version
            // 1.0.0.0.
            var formatVersion = new System.Version(data[offset], data[offset + 1], data[offset + 2], data[offset + 3]);
            offset += FormatVersionLength;
            // Reject only genuinely newer formats (compat is judged by Major).
            if (formatVersion.Major > _containerFormatVersion.Major)
                throw new InvalidOperationException(
                    $"Unsupported container format version {formatVersion} (supported: {_containerFormatVersion}).");

            // Bytes 14–17 give the payload length, read with BitConverter the same way Save writes
            // them.
            var payloadLength = BitConverter.ToInt32(data, offset);
            offset += sizeof(int);
            // The payload must fit in the remaining bytes; a 100-byte array allows at most 82
            // payload bytes, and any bytes after the payload are ignored.
            if (payloadLength < 0 || payloadLength > data.Length - offset)
                throw new InvalidOperationException("Invalid container format: payload length is out of range.");

            // A read-only view over the payload slice of the original array, so only the declared
            // bytes reach the decompressor.
            using var compressed = new MemoryStream(data, offset, payloadLength, false);
            using var deflate = new DeflateStream(compressed, CompressionMode.Decompress);
            using var output = new MemoryStream();
            deflate.CopyTo(output);
            // GetBuffer can be longer than the written content, so the length limits decoding to
            // the bytes actually inflated.
            return Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
        }

        /// <summary>
        /// Resolves packages in parallel and gathers their folders into a case-insensitive set,
        /// registering each folder as a hint path. It then refreshes the loader cache once and
        /// loads the collected paths one by one. A package that fails is logged and skipped, and
        /// the rest still load.
        /// </summary>
        public IEnumerable<string> LoadPackages(IEnumerable<ManagedWorkflowPackageInformation> packageInformations,
            string nugetPackageFolder = null)
        {
            if (packageInformations == null)
                return Enumerable.Empty<string>();

            var nugetPackageService = new NugetPackageServiceAdvanced(_loggerFactory, nugetPackageFolder ?? _standardPackageFolder);

            var loadedFolders = new ConcurrentHashSet<string>(StringComparer.OrdinalIgnoreCase);
            var assemblyFilesToLoad = new ConcurrentBag<string>();
            // Uses half the processors with a floor of one; 8 processors give 4 workers and 1
            // processor gives max(1, 0) = 1.
            ParallelOptions po = new() { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) };
            Parallel.ForEach(packageInformations, po, packageInfo =>
            {
                try
                {
                    var folders = LoadPackage(nugetPackageService, packageInfo);
                    foreach (var folder in folders)
                    {
                        if (string.IsNullOrEmpty(folder))
                            continue;

                        loadedFolders.Add(folder);
                        _assemblyLoaderService.AddHintPath(folder);
                        assemblyFilesToLoad.Add(folder);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are caught inside each parallel body, so one bad package does not
                    // cause Parallel.ForEach to throw.
                    _logger.LogError(ex, @"Error loading package: {packageInfo}", packageInfo);
                }
            });

            // Runs once after every worker has finished adding hint paths and before any load is
            // attempted.
            _assemblyLoaderService.UpdateCache();

            // The same path collected from two packages, differing only in case, is loaded once.
            foreach (var assemblyFile in assemblyFilesToLoad.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // The async load is blocked on synchronously; a failure is logged as a warning
                    // and the loop moves on.
                    _assemblyLoaderService.LoadAssemblyFileAsync(assemblyFile).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, @"Unable to load assembly '{assemblyFile}'", assemblyFile);
                }
            }

            // Returns each distinct folder once; ConcurrentDictionary gives no guaranteed key
            // order.
            return loadedFolders.Keys.ToArray();
        }

        /// <param name="addTimestamp">Appends the save time (UTC) to the container's version.</param>
        /// <param name="changeId">Gives the container a new ContainerId.</param>
        public byte[] Save(bool ignoreReferenceAssemblies = false, bool doNotEmbedAssemblies = false, bool addTimestamp = false, bool changeId = false)
        {
            // Save needs a live workflow because the container's workflow data is always
            // regenerated from it.
            if (_workflow == null)
                throw new InvalidOperationException("No workflow is loaded");

            // Creates a metadata-only container when none exists yet.
            _managedWorkflowContainer ??= CreateContainer(null, null, _workflow);
            // Appends "+" and 14 digits in yyyyMMddHHmmss UTC form; each call with the flag set
            // appends another suffix to whatever Version already holds.
            if (addTimestamp)
                _managedWorkflowContainer.Version = $"{_managedWorkflowContainer.Version}+{DateTime.UtcNow:yyyyMMddHHmmss}";
            if (changeId)
                _managedWorkflowContainer.ContainerId = Guid.NewGuid();
            // Name, Id, container version and workflow JSON are refreshed from the live workflow
            // on every save, overwriting values that came from the loaded container.
            _managedWorkflowContainer.Name = _workflow.Name;
            _managedWorkflowContainer.Id = _workflow.Id;
            _managedWorkflowContainer.ContainerVersion = ManagedWorkflowContainer.CurrentContainerVersion;
            _managedWorkflowContainer.WorkflowData = Encoding.UTF8.GetBytes(_workflow.Save(false));

            // Newly found assemblies are added only when their name is not already a key, so paths
            // already stored in the container win over newly collected ones.
            if (!ignoreReferenceAssemblies)
            {
                var collectedAssemblies = CollectReferencedAssemblies(_workflow);

                foreach (var assemblyInfo in collectedAssemblies)
                {
                    if (!_managedWorkflowContainer.ReferencedAssemblies.ContainsKey(assemblyInfo.Key))
                    {
                        _managedWorkflowContainer.ReferencedAssemblies[assemblyInfo.Key] = assemblyInfo.Value;
                    }
                }
            }

            // Skips names containing Jalvivex.Workflows and names the loader treats as irrelevant,
            // and embeds only assemblies whose recorded file still exists on this machine; other
            // entries keep their path but carry no bytes.
            if (!doNotEmbedAssemblies)
            {
                foreach (var assemblyInfo in _managedWorkflowContainer.ReferencedAssemblies)
                {
                    if (assemblyInfo.Key.Contains(@"Jalvivex.Workflows")
                        || AssemblyLoaderService.IsIrrelevantAssemblyName(assemblyInfo.Key))
                        continue;
                    
                    var location = assemblyInfo.Value;
                    if (File.Exists(location))
                    {
                        // On load, ExtractEmbeddedAssembly looks in AdditionalData for bytes under
                        // this same assembly name key.
                        _managedWorkflowContainer.Embed(assemblyInfo.Key, File.ReadAllBytes(location));
                    }
                }
            }

            // Serialized with the same settings that Load and CreateFrom use to deserialize, so
            // both sides agree on the shape.
            var containerJson = JsonConvert.SerializeObject(_managedWorkflowContainer,
                Workflow.GetJsonSerializerSettings());

            // Serialize -> deflate -> wrap with magic + length header.
            var payload = Compress(Encoding.UTF8.GetBytes(containerJson));
            // Sized for the 18-byte header plus the compressed payload; the four copies below fill
            // it strictly in header order.
            var container = new byte[HeaderLength + payload.Length];
            var offset = 0;
            Buffer.BlockCopy(MagicBytes, 0, container, offset, MagicBytes.Length);
            offset += MagicBytes.Length;
            Buffer.BlockCopy(GetContainerFormatVersionBytes(), 0, container, offset, FormatVersionLength);
            offset += FormatVersionLength;
            // The length is written with BitConverter, matching the BitConverter.ToInt32 call that
            // reads it back.
            Buffer.BlockCopy(BitConverter.GetBytes(payload.Length), 0, container, offset, sizeof(int));
            offset += sizeof(int);
            Buffer.BlockCopy(payload, 0, container, offset, payload.Length);
            return container;
        }

        /// <summary>
        /// Resets the stop flag, creates a data context from the workflow when none is given, and
        /// stores this instance in the context before awaiting the workflow run.
        /// </summary>
        public async Task<IWorkflowDataContext> StartAsync(IWorkflowDataContext context = null, bool overrideDefaultGlobalVariableSpace = false)
        {
            if (_workflow == null)
                throw new InvalidOperationException("No workflow is loaded");

            // Cleared before the run so a stop from an earlier run is not reported for this one.
            StopSignalReceived = false;
            if (context == null)
            {
                context = WorkflowDataContext.Create(_workflow);
            }

            context.Set(this);

            using var executionResult = _workflow.StartAsync(context, overrideDefaultGlobalVariableSpace);
            return await executionResult;
        }

        /// <summary>
        /// Does nothing without a workflow; otherwise it sets the flag before awaiting, so callers
        /// can see a stop was requested while the workflow is still winding down.
        /// </summary>
        public async Task StopAsync()
        {
            if (_workflow == null)
                return;

            StopSignalReceived = true;
            await _workflow.StopAsync();
        }

        public IWorkflow GetWorkflow() => _workflow;

        /// <summary>
        /// Copies Id and Name from the workflow and stamps Created with the local time; assembly,
        /// package and workflow data are left for Save or deserialization to fill.
        /// </summary>
        private ManagedWorkflowContainer CreateContainer(string author, string description, IWorkflow workflow)
        {
            var retVal = new ManagedWorkflowContainer
            {
                Id = workflow.Id,
                Name = workflow.Name,
                ContainerVersion = ManagedWorkflowContainer.CurrentContainerVersion,
                Created = DateTimeOffset.Now,
                Author = author,
                Description = description
            };

            return retVal;
        }

        /// <summary>
        /// Packages are restored only when asked for and the list is non-empty; the cache update
        /// and the embedded assembly step run in both cases.
        /// </summary>
        private void LoadReferencedAssemblies(ManagedWorkflowContainer managedWorkflowContainer, bool restoreNugetPackages, string nugetPackageFolder)
        {
            _logger.LogInformation("Loading referenced assemblies...");

            if (restoreNugetPackages && managedWorkflowContainer.Packages is { Count: > 0 })
            {
                var extractedPackages = LoadPackages(managedWorkflowContainer.Packages, nugetPackageFolder);

                foreach (var extractedPackagePath in extractedPackages)
                    _assemblyLoaderService.AddHintPath(extractedPackagePath);
            }

            // Refreshes the cache so folders added during package restore are visible before
            // embedded assemblies are extracted.
            _assemblyLoaderService.UpdateCache();
            LoadAssemblies(managedWorkflowContainer.ReferencedAssemblies, managedWorkflowContainer);

            _logger.LogInformation("Assembly loading completed.");
        }

        /// <summary>
        /// Falls back to the running application's target framework when the package names none,
        /// and returns the extracted paths, or an empty sequence when the service returns null or
        /// throws.
        /// </summary>
        private IEnumerable<string> LoadPackage(INugetPackageService nugetPackageService, ManagedWorkflowPackageInformation packageInfo)
        {
            if (packageInfo == null)
                return Enumerable.Empty<string>();

            try
            {
                var extractedPackages = nugetPackageService
                    .GetNugetPackageAsync(packageInfo.Name, packageInfo.Version, packageInfo.TargetFramework ?? AppContext.TargetFrameworkName, packageInfo.Source)
                    .GetAwaiter()
                    .GetResult();

                if (extractedPackages != null)
                {
                    foreach (var extractedPackagePath in extractedPackages)
                    {
                        if (string.IsNullOrEmpty(extractedPackagePath))
                            continue;

                        _assemblyLoaderService.AddHintPath(extractedPackagePath);
                    }

                    return extractedPackages;
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning and swallowed, so LoadPackages never sees an exception from
                // this call.
                _logger.LogWarning(ex, @"Unable to load package {packageInfo}", packageInfo);
            }

            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Only entries that carry embedded bytes are written and loaded; entries with a path but
        /// no bytes are skipped here.
        /// </summary>
        private void LoadAssemblies(Dictionary<string, string> referencedAssemblies, ManagedWorkflowContainer container)
        {
            if (referencedAssemblies == null || referencedAssemblies.Count == 0)
                return;

            // One folder per container Id under .assemblies in the base directory, so two
            // containers do not share extracted files.
            var assemblyDropPath = Path.Combine(AppContext.BaseDirectory, ".assemblies", $"{container.Id}");
            if (Directory.Exists(assemblyDropPath))
            {
                try
                {
                    // Clears files from an earlier load of the same container; if the delete
                    // fails, the old files stay and new writes overwrite matching names.
                    Directory.Delete(assemblyDropPath, true);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, @"Unable to delete assembly drop path '{assemblyDropPath}'", assemblyDropPath);
                }
            }

            // Extract the embedded assemblies first, then update the cache once before loading them.
            var assemblyPaths = new List<string>(referencedAssemblies.Count);
            foreach (var kvp in referencedAssemblies)
            {
                var assemblyPath = ExtractEmbeddedAssembly(container, kvp, assemblyDropPath);
                if (string.IsNullOrEmpty(assemblyPath))
                    continue;

                assemblyPaths.Add(assemblyPath);
                // Every extracted file lives in the same drop folder, so this adds that one
                // directory as a hint path.
                _assemblyLoaderService.AddHintPath(Path.GetDirectoryName(assemblyPath));
            }

            // The cache is refreshed once after all files are written, so dependencies between
            // extracted assemblies can resolve whatever order they load in.
            _assemblyLoaderService.UpdateCache();

            foreach (var assemblyPath in assemblyPaths)
            {
                try
                {
                    _assemblyLoaderService.LoadAssemblyFileAsync(assemblyPath).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, @"Unable to load extracted assembly '{assemblyPath}'", assemblyPath);
                }
            }
        }

        /// <summary>
        /// The bytes are looked up in AdditionalData under the assembly name, and the file name
        /// comes from the recorded path. Both separator kinds are normalized first, so
        /// "C:\libs\Foo.dll" saved on Windows still becomes "Foo.dll" on Linux.
        /// </summary>
        private string ExtractEmbeddedAssembly(ManagedWorkflowContainer container,
            KeyValuePair<string, string> referencedAssembly, string assemblyDropPath)
        {
            if (container.AdditionalData == null ||
                !container.AdditionalData.TryGetValue(referencedAssembly.Key, out var assemblyData) ||
                assemblyData is not { Length: > 0 })
            {
                return null;
            }

            var fileName = Path.GetFileName(referencedAssembly.Value
                .Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar));
            var assemblyPath = Path.Combine(assemblyDropPath, fileName);

            // Directory creation and the file write happen under one lock, so they never
            // interleave with another extraction by this instance.
            lock (_padLock)
            {
                if (!Directory.Exists(assemblyDropPath))
                    Directory.CreateDirectory(assemblyDropPath);

                _logger.LogDebug("Extracting assembly: '{assemblyFile}'", assemblyPath);
                try
                {
                    File.WriteAllBytes(assemblyPath, assemblyData);
                    return assemblyPath;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, @"Unable to extract assembly '{assemblyFile}'", assemblyPath);
                    return null;
                }
            }
        }

        /// <summary>
        /// Each version component is written as a single byte, in Major, Minor, Build, Revision
        /// order.
        /// </summary>
        private static byte[] GetContainerFormatVersionBytes() =>
            new[] { (byte)_containerFormatVersion.Major, (byte)_containerFormatVersion.Minor, (byte)_containerFormatVersion.Build, (byte)_containerFormatVersion.Revision };

        /// <summary>
        /// The DeflateStream is disposed in its own block before ToArray so its final compressed
        /// block is flushed into the output.
        /// </summary>
        private static byte[] Compress(byte[] data)
        {
            using var output = new MemoryStream();
            using (var deflate = new DeflateStream(output, CompressionLevel.Optimal))
            {
                deflate.Write(data, 0, data.Length);
            }

            return output.ToArray();
        }

        /// <summary>
        /// Collects every task reachable from the root task, both children and parents. For each
        /// task it adds the assembly of the task type, of its non-public instance field types and
        /// of its public property types. The references of those assemblies are then matched
        /// against the assemblies already loaded in the app domain. References that are not loaded
        /// are dropped.
        /// </summary>
        public static IEnumerable<Assembly> DetermineWorkflowAssemblies(IWorkflow workflow)
        {
            // A null workflow, or one without a root task, yields an empty sequence.
            if (workflow is not { Task: not null })
                return Enumerable.Empty<Assembly>();

            var tasks = workflow.Task.GetAllChildTasks().Concat(workflow.Task.GetAllParentTasks()).Distinct().ToArray();

            var assemblies = new HashSet<Assembly>();
            foreach (var task in tasks)
            {
                if (task == null)
                    continue;

                var taskType = task.GetType();
                assemblies.Add(taskType.Assembly);
                foreach (var field in taskType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (field.FieldType.Assembly != null)
                        assemblies.Add(field.FieldType.Assembly);
                }

                foreach (var property in taskType.GetProperties())
                {
                    if (property.PropertyType.Assembly != null)
                        assemblies.Add(property.PropertyType.Assembly);
                }
            }

            var referencedAssemblies = assemblies
                .SelectMany(x => x.GetReferencedAssemblies())
                .Distinct()
                .ToArray()
                .Select(x =>
                {
                    // Takes the first loaded assembly whose name matches the reference; if none
                    // matches, null is returned and filtered out below.
                    return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(y => AssemblyName.ReferenceMatchesDefinition(x, y.GetName()));
                })
                .Where(x => x != null)
                .ToArray();

            // Only the directly found assemblies pass through FilterIrrelevantAssemblies; the
            // resolved references are appended without that filter.
            return AssemblyLoaderService.FilterIrrelevantAssemblies(assemblies)
                .Concat(referencedAssemblies)
                .Where(x => x != null)
                .Distinct();
        }

        private Dictionary<string, string> CollectReferencedAssemblies(IWorkflow workflow, bool includeSubReferences = true)
        {
            // Keys are full assembly names compared ordinally, and values are file locations.
            var retVal = new Dictionary<string, string>(StringComparer.Ordinal);
            var assemblies = DetermineWorkflowAssemblies(workflow);
            foreach (var assemblyInfo in assemblies)
            {
                var assemblyName = assemblyInfo.FullName;
                if (AssemblyLoaderService.IsIrrelevantAssemblyName(assemblyName))
                    continue;

                // Two assemblies with the same full name collapse into one entry, and the later
                // location wins.
                retVal[assemblyName] = assemblyInfo.GetLocation();
            }

            // Filter out BCL/Microsoft assemblies that are part of the framework
            // They should be provided by the runtime, not embedded in the container
            var excludedPrefixes = new[] { "System.", "Microsoft.Data", "Microsoft.Entity", "netstandard" };

            // "System.Text.Json, ..." is dropped by the "System." prefix, while "Newtonsoft.Json,
            // ..." passes this prefix test.
            return retVal
                .Where(kvp => !excludedPrefixes.Any(prefix => kvp.Key.StartsWith(prefix)) &&
                              !AssemblyLoaderService.IsIrrelevantAssemblyName(kvp.Key))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }
    }

    /// <summary>
    /// A set built on ConcurrentDictionary with unused byte values. Add returns false for an item
    /// already present. The comparer given to the constructor decides equality, such as
    /// OrdinalIgnoreCase in LoadPackages.
    /// </summary>
    internal class ConcurrentHashSet<T> : ConcurrentDictionary<T, byte>
    {
        /// <summary>
        /// Hides the base Keys so the set exposes its members as a plain sequence of T.
        /// </summary>
        public new IEnumerable<T> Keys => base.Keys;

        public ConcurrentHashSet()
            : base() { }

        public ConcurrentHashSet(IEqualityComparer<T> comparer)
            : base(comparer) { }

        public bool Add(T item) => TryAdd(item, 0);

        public bool Contains(T item) => ContainsKey(item);

        public bool Remove(T item) => TryRemove(item, out _);
    }
}
