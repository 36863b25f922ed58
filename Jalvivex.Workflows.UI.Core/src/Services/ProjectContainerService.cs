/*
 * Converts between the designer's graph of node and connection viewmodels and runnable workflows,
 * in both directions. Input bytes are either raw project JSON or a compiled container.
 * TryReadCompiledContainer and ResolveContainerData tell these apart and yield designer JSON, or
 * else a fully loaded workflow that ReconstructProjectContainer turns back into a laid-out graph.
 * PrepareAppDomain loads packages and assembly folders, and has to run before deserialization so
 * task types can bind. The Compile overloads then walk connections from the start node and rebuild
 * the parent/child links between task instances. On save, BuildProjectContainerData serializes the
 * graph with its assembly folders, and BuildCompiledContainerData wraps that JSON in a compiled
 * container.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Dto;
using Jalvivex.Workflows.Contracts.Enums;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Contracts.Tasks;
using Jalvivex.Workflows.Extensions.Services;
using Jalvivex.Workflows.Tasks;
using Jalvivex.Workflows.UI.Core.Contracts.Services;
using Jalvivex.Workflows.UI.Core.ViewModels;
using Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels;
using Jalvivex.Workflows.UI.Core.ViewModels.TriggerViewModel;
using Microsoft.Extensions.Logging;
using NuGet.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Jalvivex.Workflows.UI.Core.Services;

public class ProjectContainerService : IProjectContainerService, IDisposable
{
    private readonly IAssemblyLoaderService _assemblyLoaderService;
    private readonly ILogger<ProjectContainerService> _logger;
    /// <summary>
    /// Passed to every Workflow and ManagedWorkflow this service creates, as well as used for its
    /// own logger.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;

    public ProjectContainerService(ILoggerFactory loggerFactory, IAssemblyLoaderService assemblyLoaderService)
    {
        _loggerFactory = loggerFactory;
        _assemblyLoaderService = assemblyLoaderService;
        _logger = _loggerFactory.CreateLogger<ProjectContainerService>();
    }

    /// <summary>
    /// Empty body: the service holds only injected references. Each ManagedWorkflow it creates is
    /// either disposed inside the method that made it or handed back to the caller.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Loads the viewmodels only
    /// </summary>
    public (ObservableCollection<NodeViewModelBase>, ObservableCollection<ConnectionViewModel>) Load(
        ProjectDataContainer container, IWorkflow workflow = null,
        ObservableCollection<NodeViewModelBase> nodes = null,
        ObservableCollection<ConnectionViewModel> connections = null)
    {
        // Callers can pass collections already bound to the UI, so they are refilled in place
        // rather than replaced.
        nodes ??= new ObservableCollection<NodeViewModelBase>();
        connections ??= new ObservableCollection<ConnectionViewModel>();

        // A fresh workflow supplies the root task instance that the start node is bound to below.
        workflow ??= new Workflow(_loggerFactory);

        // First pass: make sure every node has a TaskInstance before the nodes are published to
        // the collections.
        foreach (var node in container.Nodes)
        {
            // The start node is always rebound to the workflow's root task, even if it already had
            // one, so that Compile later links that same object.
            if (node is StartNodeViewModel startNodeViewModel)
            {
                startNodeViewModel.TaskInstance = workflow.Task;
            }
            
            // Existing instances are kept, but their runtime flags are cleared so a reloaded graph
            // shows no stale running or error state.
            if (node.TaskInstance is not null)
            {
                node.TaskInstance.IsRunning = false;
                node.TaskInstance.HasError = false;
                continue;                
            }
            
            // Preserve UnloadedTask wrappers during the Load path — if the assembly
            // wasn't resolved, we can't instantiate the original type, but we must
            // not replace the placeholder with a blank Activator instance.
            if (node is UnloadedNodeViewModel)
            {
                node.TaskInstance = new UnloadedTask();
            }
            else
            {
                // Creates TaskType through its parameterless constructor. This throws if there is
                // no such constructor, or if the result is not a WorkflowTaskBase.
                node.TaskInstance = (WorkflowTaskBase) Activator.CreateInstance(node.TaskType);
            }
        }

        // A connection is dropped only when neither end reports IsConnected; the list is
        // materialized before the collections are cleared.
        var connectionsToLoad = container.Connections.Where(c => c.Source.IsConnected || c.Target.IsConnected).ToList();
        
        nodes.Clear();
        
        foreach (var node in container.Nodes)
        {
            nodes.Add(node);
        }
        
        connections.Clear();
        
        foreach (var connection in connectionsToLoad)
        {
            connections.Add(connection);
        }

        // Returns the same collection instances that were passed in, or the new ones created
        // above.
        return (nodes, connections);
    }

    /// <summary>
    /// Direct compilation: builds a workflow from designer data (JSON)
    /// and returns the compiled workflow with immutable container format.
    /// </summary>
    public CompilerResult DirectCompile(byte[] projectContainerData, IEnumerable<string> assemblyFilesToEmbed = null, string nugetFolder = null)
    {
        // Loads packages, embedded references and assembly folders first, so the deserialization
        // below can bind the project's task types. It parses the bytes independently of
        // ResolveContainerData.
        PrepareAppDomain(projectContainerData, nugetFolder);

        var resolvedData = ResolveContainerData(projectContainerData, nugetFolder);
        var containerJson = resolvedData.ProjectJson;
        ProjectDataContainer projectDataContainer;

        if (containerJson is not null)
        {
            // No fallback placeholder types and no error handler are set here, so unresolvable
            // content is not silently turned into UnloadedTask nodes.
            projectDataContainer = DeserializeProjectContainer(containerJson, allowFallbackTypes: false, out _);
        }
        else
        {
            // A compiled container without designer data is rebuilt into a graph from its loaded
            // workflow. That graph is then serialized so designer JSON can still be embedded
            // below.
            projectDataContainer = ReconstructProjectContainer(resolvedData.Workflow, resolvedData.CompiledContainer);
            containerJson = JsonConvert.SerializeObject(projectDataContainer, Workflow.GetJsonSerializerSettings());
        }

        _logger.LogDebug("Loading container...");
        // Load gives every node a task instance and resets runtime flags before compiling.
        var (nodes, connections) = Load(projectDataContainer);

        _logger.LogDebug("Compiling the contents (Connections: {ConnectionsCount} Nodes: {NodesCount}) ...", connections.Count, nodes.Count);
        // Builds a new Workflow named and identified from the container, with task links rebuilt
        // from the connections.
        var workflow = Compile(nodes, connections, projectDataContainer.Name, projectDataContainer.WorkflowId, projectDataContainer.TriggerStrategy);

        // The finally block disposes the compiled workflow, if it is IDisposable, after Save has
        // produced the bytes or after a failure.
        try
        {
            if (projectDataContainer.Tags is not null)
            {
                workflow.Tags = projectDataContainer.Tags.ToList();
            }
            
            _logger.LogDebug("Compiling the workflow...");

            using var managedWorkflow = new ManagedWorkflow(_loggerFactory, _assemblyLoaderService);

            var managedWorkflowContainer = managedWorkflow.CreateNew(workflow);
            // Stored as UTF-8 JSON; GetMetaDataFromProjectContainer and ResolveContainerData read
            // it back through HasDesignerData.
            managedWorkflowContainer.DesignerData = Encoding.UTF8.GetBytes(containerJson);
            
            foreach (var package in projectDataContainer.Packages)
            {
                _logger.LogDebug("\t* Adding package {Name} {Version} {TargetFramework} {Source} {Type}", package.Name, package.Version, package.TargetFramework, package.Source, package.Type);
                
                managedWorkflowContainer.AddPackage(package);
            }

            if (assemblyFilesToEmbed is not null)
            {
                // Distinct compares path strings, so two different spellings of one file are both
                // read. Each file is loaded fully into memory and keyed by its full assembly name.
                foreach (var file in assemblyFilesToEmbed.Distinct().ToArray())
                {
                    var contents = File.ReadAllBytes(file);
                    var resourceIdentifier = AssemblyName.GetAssemblyName(file).FullName;
                    
                    // Assemblies the loader classes as irrelevant are skipped after being read, so
                    // they are neither embedded nor referenced.
                    if (AssemblyLoaderService.IsIrrelevantAssemblyName(resourceIdentifier))
                    {
                        continue;
                    }

                    _logger.LogDebug("\t* Embedding assembly {ResourceIdentifier}...", resourceIdentifier);
                    
                    // Embed the assembly in the workflow
                    managedWorkflowContainer.Embed(resourceIdentifier, contents);
                    // Records the full name together with the source path, alongside the embedded
                    // bytes.
                    managedWorkflowContainer.AddReference(resourceIdentifier, file);
                };
            }
            
            // Save the workflow
            _logger.LogDebug("Finishing up the process ...");
            var data = managedWorkflow.Save(false, false);
            
            _logger.LogInformation("Workflow compiled.");

            // Only the keys of additional data and referenced assemblies are returned, not their
            // contents.
            return new CompilerResult
            {
                Data = data,
                WorkflowId = managedWorkflow.Id,
                Name = managedWorkflow.Name,
                AdditionalDataKeys = managedWorkflowContainer.AdditionalData.Select(x => x.Key).ToList(),
                Packages = managedWorkflowContainer.Packages,
                ReferencedAssemblies = managedWorkflowContainer.ReferencedAssemblies.Select(x => x.Key).ToList()
            };
        }
        finally
        {
            (workflow as IDisposable)?.Dispose();
        }
    }

    public IWorkflow Compile(IEnumerable<NodeViewModelBase> nodes, IEnumerable<ConnectionViewModel> connections,
        IWorkflow workflow)
    {
        // With no workflow given, a new one is created; its Id and Name are not set here.
        workflow ??= new Workflow(_loggerFactory);

        // Remove the designer-only nodes from the nodes
        var nodesToProcess = nodes.Where(x => x.GetType() != typeof(NodeGroupTask)).ToArray();

        ProcessViewModels(nodesToProcess, connections, workflow);

        return workflow;
    }

    public IWorkflow Compile(IEnumerable<NodeViewModelBase> nodes, IEnumerable<ConnectionViewModel> connections,
        string workflowName, Guid workflowId, WorkflowTriggerStrategy triggerStrategy)
    {
        // Name and Id come from the stored project, so the compiled workflow keeps the designer's
        // identity.
        var workflow = new Workflow(_loggerFactory)
        {
            Name = workflowName,
            Id = workflowId
        };
        
        // The trigger strategy is set before ProcessViewModels binds the start node to
        // workflow.Task.
        workflow.SetTriggerStrategy(triggerStrategy);
        
        return Compile(nodes, connections, workflow);
    }

    public IEnumerable<Assembly> DetermineRelevantWorkflowAssemblies(IWorkflow workflow)
    {
        // Excludes assemblies whose full name starts with "Jalvivex.Workflows" and those the
        // loader marks irrelevant. PLINQ does not preserve the input order.
        return ManagedWorkflow.DetermineWorkflowAssemblies(workflow)
            .AsParallel()
            .Where(x => !x.FullName.StartsWith("Jalvivex.Workflows") && !AssemblyLoaderService.IsIrrelevantAssemblyName(x.FullName))
            .ToArray();
    }
    
    public IEnumerable<Assembly> DetermineRelevantWorkflowAssemblies(IEnumerable<NodeViewModelBase> nodes)
    {
        // Unlike the workflow overload, this one applies only the name-prefix filter, not the
        // irrelevant-assembly check.
        return DetermineWorkflowAssemblies(nodes)
            .AsParallel()
            .Where(x => !x.FullName.StartsWith("Jalvivex.Workflows"))
            .ToArray();
    }
    
    public ProjectDataContainer GetMetaDataFromProjectContainer(byte[] projectDataContainer)
    {
        var settings = Workflow.GetJsonSerializerSettings();

        // A compiled container without designer data yields minimal metadata taken from the
        // container itself, with empty folder and tag lists.
        if (TryReadCompiledContainer(projectDataContainer, out var compiledContainer, out _) && !compiledContainer.HasDesignerData)
        {
            // Compiled container without designer data — return minimal metadata
            return new ProjectDataContainer
            {
                Id = compiledContainer.ContainerId,
                Name = compiledContainer.Name,
                WorkflowId = compiledContainer.Id,
                AssemblyFolders = [],
                Packages = compiledContainer.Packages?.ToList() ?? [],
                Tags = []
            };
        }

        // Otherwise the JSON comes from the embedded designer data, or from the raw bytes when
        // they are not a compiled container.
        var compiledContainerJson = compiledContainer != null ? Encoding.UTF8.GetString(compiledContainer.DesignerData) : Encoding.UTF8.GetString(projectDataContainer);
        var projectData = JsonConvert.DeserializeObject<JObject>(compiledContainerJson, settings);

        // Id and WorkflowId must be present, since GetValue returns null for a missing property
        // and ToObject is called on it directly. The other properties stay null when absent.
        return new ProjectDataContainer
        {
            Id = projectData.GetValue("Id").ToObject<Guid>(),
            Name = projectData.GetValue("Name")?.ToObject<string>(),
            WorkflowId = projectData.GetValue("WorkflowId").ToObject<Guid>(),
            AssemblyFolders = projectData.GetValue("AssemblyFolders")?.ToObject<List<string>>(),
            Packages = projectData.GetValue("Packages")?.ToObject<List<ManagedWorkflowPackageInformation>>(),
            Tags = projectData.GetValue("Tags")?.ToObject<List<string>>()
        };
    }

    public IEnumerable<Assembly> PrepareAppDomain(byte[] data, string nugetFolder = null)
    {
        _logger.LogInformation("Preparing the app domain...");

        JToken assemblyFoldersToken = null;
        JToken packagesToken = null;
        ManagedWorkflowContainer compiledContainer = null;

        // For a compiled container, assembly folders come only from the embedded designer JSON,
        // while packages come from the container.
        if (TryReadCompiledContainer(data, out compiledContainer, out _))
        {
            if (compiledContainer.HasDesignerData)
            {
                var designerJson = Encoding.UTF8.GetString(compiledContainer.DesignerData);
                var projectData = JsonConvert.DeserializeObject<JObject>(designerJson, Workflow.GetJsonSerializerSettings());
                assemblyFoldersToken = projectData.GetValue("AssemblyFolders");
            }
            
            packagesToken = compiledContainer.Packages != null
                ? JToken.FromObject(compiledContainer.Packages)
                : null;
        }
        else
        {
            // For raw project JSON, both the folders and the packages are read from the project's
            // own properties.
            var projectContainerJson = Encoding.UTF8.GetString(data);
            var projectContainerData = JsonConvert.DeserializeObject<JObject>(projectContainerJson, Workflow.GetJsonSerializerSettings());

            assemblyFoldersToken = projectContainerData.GetValue("AssemblyFolders");
            packagesToken = projectContainerData.GetValue("Packages");
        }

        NuGet.Configuration.Settings.LoadDefaultSettings(root: null);
    
        if (nugetFolder is null)
        {
            // Default package folder: ".packages" under the application base directory, created if
            // it is missing.
            nugetFolder = Path.Combine(AppContext.BaseDirectory, ".packages");
        }
        
        if (!Directory.Exists(nugetFolder))
        {
            Directory.CreateDirectory(nugetFolder);
        }

        // Packages are handed to LoadPackages with the chosen folder, and UpdateCache then
        // refreshes the loader's cache.
        if (packagesToken is not null)
        {
            var packages = packagesToken.ToObject<List<ManagedWorkflowPackageInformation>>().ToArray();

            using var managedWorkflow = new ManagedWorkflow(_loggerFactory, _assemblyLoaderService);

            managedWorkflow.LoadPackages(packages, nugetFolder);
            _assemblyLoaderService.UpdateCache();
        }
        
        // Only compiled containers carry referenced assemblies. A failure is logged as a warning,
        // and folder scanning still runs.
        if (compiledContainer?.ReferencedAssemblies is { Count: > 0 })
        {
            try
            {
                using var managedWorkflow = new ManagedWorkflow(_loggerFactory, _assemblyLoaderService);
                managedWorkflow.PrepareAssemblies(compiledContainer, false, nugetFolder);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Unable to load the assemblies embedded in the compiled container");
            }
        }

        // A ConcurrentBag because Parallel.ForEach adds loaded assemblies from several threads.
        var loadedAssemblies = new ConcurrentBag<Assembly>();

        try
        {
            if (assemblyFoldersToken is not null)
            {
                var assemblyFoldersArray = assemblyFoldersToken.ToObject<List<string>>().ToArray();
                // Folders that don't exist are dropped, and duplicate strings are removed before
                // caching and scanning.
                assemblyFoldersArray = assemblyFoldersArray.Where(Directory.Exists).Distinct().ToArray();
                
                // Prepare the assemblies as weak files
                _assemblyLoaderService.UpdateCache(assemblyFoldersArray);
                
                Parallel.ForEach(assemblyFoldersArray, assemblyFolder =>
                {
                    // The base directory is skipped by exact string comparison, so its files are
                    // not loaded again from there.
                    if (assemblyFolder == AppContext.BaseDirectory)
                    {
                        return;
                    }

                    // Scans every DLL in the folder and all of its subfolders.
                    var files = Directory.GetFiles(assemblyFolder, "*.dll", SearchOption.AllDirectories);

                    foreach (var file in files)
                    {
                        LoadAssembly(file, assemblyFoldersArray, loadedAssemblies);
                    }
                });
            }
        }
        catch (Exception e)
        {
            // An error stops further scanning. The bag is still returned with whatever was loaded
            // before the error.
            _logger.LogWarning("Unable to complete the app domain preparation due to an error that has occured -> {Exception}", e);
        }

        // Holds only assemblies loaded from the assembly folders, not those that came from
        // packages or container references.
        return loadedAssemblies;
    }

    public byte[] BuildProjectContainerData(Workflow workflow, IEnumerable<NodeViewModelBase> nodes, IEnumerable<ConnectionViewModel> connection,
        IEnumerable<ManagedWorkflowPackageInformation> packages = null, IEnumerable<string> tags = null)
    {
        // Materialized once, so the stored project and Compile use the same node and connection
        // lists.
        var nodesToStore = nodes.ToList();
        var connectionsToStore = connection.ToList();

        // A new container Id is generated on every save. With no workflow, a new WorkflowId is
        // generated too.
        var projectDataContainer = new ProjectDataContainer
        {
            WorkflowId = workflow?.Id ?? Guid.NewGuid(),
            Name = workflow?.Name,
            Id = Guid.NewGuid(),
            Nodes = nodesToStore?.ToList() ?? new List<NodeViewModelBase>(),
            Connections = connectionsToStore?.ToList() ?? new List<ConnectionViewModel>(),
            TriggerStrategy = (workflow?.Task as StartTask)?.TriggerStrategy ?? WorkflowTriggerStrategy.Default
        };

        if (packages is not null)
        {
            projectDataContainer.Packages = packages.ToList();
        }

        if (tags is not null)
        {
            projectDataContainer.Tags = tags.ToList();
        }
        
        // Compiling rewires the task instances' links, which mutates them, so that the assemblies
        // the graph actually uses can be found.
        var compiledWorkflow = Compile(nodesToStore, connectionsToStore, workflow);
        
        // Substring filters remove package caches, .packages folders, paths containing "dotnet",
        // and anything containing the base directory. Example: with base "C:\app\" trimmed to
        // "C:\app", the folder "C:\app\plugins" is dropped, while "D:\libs\x" is kept.
        var assemblyFolders = DetermineRelevantWorkflowAssemblies(compiledWorkflow)
            .Select(x => Path.GetDirectoryName(x.Location))
            .Where(x => !string.IsNullOrEmpty(x))
            .Where(x => 
                !x.Contains(".nuget") && 
                !x.Contains(".packages") && 
                !x.Contains("dotnet") &&
                !x.Contains(AppContext.BaseDirectory.TrimEnd('\\', '/'))
                )
            .Distinct()
            .ToArray();
        
        projectDataContainer.AssemblyFolders = assemblyFolders.ToList();
        
        
        // Uses the same serializer settings that the readers in this class use.
        var json = JsonConvert.SerializeObject(projectDataContainer, Workflow.GetJsonSerializerSettings());
        return Encoding.UTF8.GetBytes(json);
    }
    
    /// <summary>
    /// Builds an immutable compiled container containing the designer data and compiled workflow tasks.
    /// This is the preferred method for saving as it includes everything needed for runtime execution.
    /// </summary>
    public byte[] BuildCompiledContainerData(Workflow workflow, IEnumerable<NodeViewModelBase> nodes, IEnumerable<ConnectionViewModel> connection,
        IEnumerable<ManagedWorkflowPackageInformation> packages = null, IEnumerable<string> tags = null)
    {
        var nodesToStore = nodes.ToList();
        var connectionsToStore = connection.ToList();
        // Never null, so the package loop below and the stored project both see a list.
        var packagesToStore = packages?.ToList() ?? new List<ManagedWorkflowPackageInformation>();

        // Build project data container
        var projectData = BuildProjectContainerData(workflow, nodesToStore, connectionsToStore, packagesToStore, tags);

        // Compile the workflow
        using var managedWorkflow = new ManagedWorkflow(_loggerFactory, _assemblyLoaderService);
        // The second argument is the current user name and domain joined by "@".
        var compiledContainer = managedWorkflow.CreateNew(workflow, Environment.UserName + "@" + Environment.UserDomainName);
        
        // Store designer data in the immutable container
        compiledContainer.DesignerData = projectData;

        // Add packages
        foreach (var package in packagesToStore)
        {
            compiledContainer.AddPackage(package);
        }

        return managedWorkflow.Save(false, false);
    }

    public ProjectDataContainer LoadProjectContainer(byte[] data)
    {
        // No package folder is passed on this path.
        var resolvedData = ResolveContainerData(data, null);
        // A null ProjectJson means the container had no designer data, so the graph has to be
        // rebuilt from the loaded workflow.
        if (resolvedData.ProjectJson is null)
        {
            _logger.LogInformation("The compiled container does not carry designer data. Reconstructing the designer graph from the workflow...");
            
            // Reconstruct from the managed workflow — best-effort layout.
            var reconstructed = ReconstructProjectContainer(resolvedData.Workflow, resolvedData.CompiledContainer);
            
            _logger.LogDebug("Container {Container} reconstructed.", reconstructed);
            
            return reconstructed;
        }

        // Fallback types let unknown types become placeholders. JSON errors are logged and skipped
        // instead of aborting the load.
        var projectData = DeserializeProjectContainer(resolvedData.ProjectJson, allowFallbackTypes: true, out var binder);

        // An empty Id is replaced so every loaded project has a usable identifier.
        if (projectData.Id == Guid.Empty)
        {
            projectData.Id = Guid.NewGuid();
        }

        // Log any types that couldn't be resolved during deserialization
        foreach (var unresolvedType in binder.UnresolvedTypeNames)
        {
            _logger.LogWarning("Type could not be resolved during deserialization: {TypeName}", unresolvedType);
        }

        // The queue is copied so the binder's list stays untouched while MarkUnloadedItems
        // consumes names from the front.
        var unresolvedTypeNames = new Queue<string>(binder.UnresolvedTypeNames);

        // Mark any loaded nodes that fell back to UnloadedNodeViewModel/UnloadedTask
        // so the UI can indicate they are placeholders
        MarkUnloadedItems(projectData, unresolvedTypeNames);

        _logger.LogDebug("Container {Container} loaded.", projectData);
        
        return projectData;
    }

    private ProjectDataContainer DeserializeProjectContainer(string json, bool allowFallbackTypes, out WorkflowJsonSerializationBinder binder)
    {
        // With fallback, the lookup also contains every NodeViewModelBase type found in loaded
        // assemblies; without it, only resolved task types are used.
        var availableTypes = allowFallbackTypes
            ? GenerateLookupTypes()
            : Workflow.GetResolvedTaskTypes();

        // ProjectDataContainer is added so that the root object's own type can bind.
        binder = new WorkflowJsonSerializationBinder(availableTypes.Concat(new List<Type>
        {
            typeof(ProjectDataContainer)
        }).ToArray());

        if (allowFallbackTypes)
        {
            // Unknown task types deserialize as UnloadedTask and unknown node types as
            // UnloadedNodeViewModel.
            binder.FallbackType = typeof(UnloadedTask);
            binder.FallbackNodeType = typeof(UnloadedNodeViewModel);
        }

        var settings = Workflow.GetJsonSerializerSettings(binder);

        if (allowFallbackTypes)
        {
            // Setting Handled makes Json.NET skip the failing member and continue, so one bad node
            // does not lose the whole project.
            settings.Error = (_, args) =>
            {
                _logger.LogWarning("JSON deserialization error (handled): {ErrorMessage} at path '{Path}'",
                    args.ErrorContext.Error.Message, args.ErrorContext.Path);
                args.ErrorContext.Handled = true;
            };
        }

        return JsonConvert.DeserializeObject<ProjectDataContainer>(json, settings);
    }

    private static bool TryReadCompiledContainer(byte[] data, out ManagedWorkflowContainer container, out string json)
    {
        container = null;
        json = null;

        // Null or empty input is reported as not compiled.
        if (data is null || data.Length == 0)
        {
            return false;
        }

        var settings = Workflow.GetJsonSerializerSettings();

        // The container format is recognized by ManagedWorkflow; its JSON is extracted and then
        // deserialized.
        if (ManagedWorkflow.IsContainerData(data))
        {
            json = ManagedWorkflow.ReadContainerJson(data);
            container = JsonConvert.DeserializeObject<ManagedWorkflowContainer>(json, settings);
            return container is not null;
        }

        // Legacy .auroraj - may be a legacy compiled container or raw project JSON.
        json = Encoding.UTF8.GetString(data);
        
        // Legacy project container JSON contains "Nodes" and "Connections" direct array properties.
        var looksLikeLegacyProject = JsonConvert.DeserializeObject<JObject>(json, settings)?.GetValue("WorkflowData") != null
                                     && JsonConvert.DeserializeObject<JObject>(json, settings)?.GetValue("Nodes") == null;
        // Treated as a compiled container only when the JSON has a WorkflowData property and no
        // Nodes property. For example, {"Nodes":[...]} returns false and is later used as project
        // JSON.
        if (!looksLikeLegacyProject)
        {
            return false;
        }

        container = JsonConvert.DeserializeObject<ManagedWorkflowContainer>(json, settings);
        return container is not null;
    }

    private ResolvedContainerData ResolveContainerData(byte[] data, string nugetFolder)
    {
        // Bytes that are not a compiled container are passed on as raw project JSON.
        if (!TryReadCompiledContainer(data, out var compiledContainer, out var json))
        {
            return new ResolvedContainerData
            {
                ProjectJson = Encoding.UTF8.GetString(data)
            };
        }

        // When designer data is embedded, it is preferred, and the container is kept alongside it.
        if (compiledContainer.HasDesignerData)
        {
            return new ResolvedContainerData
            {
                ProjectJson = Encoding.UTF8.GetString(compiledContainer.DesignerData),
                CompiledContainer = compiledContainer
            };
        }

        // Otherwise the whole container is loaded and the assembly cache refreshed. ProjectJson
        // stays null, which tells callers to reconstruct.
        var managedWorkflow = new ManagedWorkflow(_loggerFactory, _assemblyLoaderService);
        var loadedContainer = managedWorkflow.Load(data, true, nugetFolder);
        _assemblyLoaderService.UpdateCache();

        return new ResolvedContainerData
        {
            CompiledContainer = loadedContainer,
            Workflow = managedWorkflow.GetWorkflow()
        };
    }

    private ProjectDataContainer ReconstructProjectContainer(IWorkflow workflow, ManagedWorkflowContainer compiledContainer)
    {
        // Walk the IWorkflowTaskBase graph and produce viewmodels.
        var nodes = new List<NodeViewModelBase>();
        var connections = new List<ConnectionViewModel>();
        // Keyed by reference, so two distinct tasks that compare equal still get separate nodes.
        var nodeByTask = new Dictionary<IWorkflowTaskBase, NodeViewModelBase>(ReferenceEqualityComparer.Instance);

        // Returns the single viewmodel for a task, creating it on first request and appending it
        // to nodes in creation order.
        NodeViewModelBase GetOrCreateNode(IWorkflowTaskBase task)
        {
            if (nodeByTask.TryGetValue(task, out var existing))
            {
                return existing;
            }

            var vm = NodeViewModelFactory.CreateForInstance(task);
            nodeByTask[task] = vm;
            nodes.Add(vm);
            return vm;
        }

        // Breadth-first walk building viewmodels and connections.
        // Track BFS depth per task so we can assign non-overlapping positions.
        var depthByTask = new Dictionary<IWorkflowTaskBase, int>(ReferenceEqualityComparer.Instance);
        // The root is placed at depth 0. Tasks later found only as children get their parent's
        // depth plus one.
        var rootTask = workflow.Task;
        var rootNode = GetOrCreateNode(rootTask);
        depthByTask[rootTask] = 0;

        // Also reconstruct the triggers (fan-in from TriggerNodeViewModel).
        foreach (var trigger in rootTask.GetAllParentTasks().Distinct(ReferenceEqualityComparer.Instance).Cast<IWorkflowTaskBase>())
        {
            var triggerNode = GetOrCreateNode(trigger);
            depthByTask[trigger] = -1; // triggers sit left of root

            // Connect trigger's first output to root's free input as a best-effort.
            Connect(connections, triggerNode, triggerNode.Output.FirstOrDefault(), rootNode, GetFreeInput(rootNode));
        }

        var queue = new Queue<IWorkflowTaskBase>();
        queue.Enqueue(rootTask);

        while (queue.Count > 0)
        {
            var task = queue.Dequeue();
            var node = nodeByTask[task];
            var children = task.GetChildTasks().ToList();
            // Tasks with no recorded depth count as depth 0.
            var depth = depthByTask.TryGetValue(task, out var d) ? d : 0;

            for (var index = 0; index < children.Count; index++)
            {
                var child = children[index];
                // Null and EmptyTask children get neither a node nor a connection. Their index
                // still counts toward the branch mapping below.
                if (child is null or EmptyTask)
                {
                    continue;
                }

                var alreadySeen = nodeByTask.ContainsKey(child);
                var childNode = GetOrCreateNode(child);

                // A child already seen is connected but not enqueued again, so shared children and
                // cycles end the walk and keep their first-assigned depth.
                if (!alreadySeen)
                {
                    depthByTask[child] = depth + 1;
                    queue.Enqueue(child);
                }

                // For ConditionQueryTask and TransactionScopeTaskBase, the output index
                // maps to Then/Else and Scope/Conclusion branches.
                var output = task is ConditionQueryTask or TransactionScopeTaskBase && index < node.Output.Count
                    ? node.Output[index]
                    : GetFreeOutput(node);

                // GetFreeInput adds an input when all are taken, so a child with several parents
                // gets one input per incoming link.
                Connect(connections, node, output, childNode, GetFreeInput(childNode));
            }
        }

        // Assign non-overlapping positions by BFS depth level
        foreach (var depthGroup in depthByTask.GroupBy(x => x.Value))
        {
            var row = 0;
            foreach (var entry in depthGroup)
            {
                var node = nodeByTask[entry.Key];
                node.Location = new Point(200 + (depthGroup.Key + 1) * 300, 100 + row * 160);
                row++;
            }
        }

        // IsReconstructed marks the graph as rebuilt. Assembly folders are empty because the
        // compiled container carries none.
        return new ProjectDataContainer
        {
            Id = compiledContainer?.ContainerId ?? Guid.NewGuid(),
            WorkflowId = workflow.Id,
            Name = workflow.Name,
            Nodes = nodes,
            Connections = connections,
            AssemblyFolders = [],
            Packages = compiledContainer?.Packages?.ToList() ?? [],
            Tags = workflow.Tags?.ToList() ?? [],
            TriggerStrategy = workflow.GetTriggerStrategy(),
            IsReconstructed = true
        };
    }

    private static ConnectorViewModel GetFreeInput(NodeViewModelBase node)
    {
        // Returns the first unconnected input. If there is none, it adds one titled like the first
        // input (null when there are no inputs) and returns that new last input.
        var free = node.Input.FirstOrDefault(x => !x.IsConnected);
        if (free is not null)
        {
            return free;
        }

        // Expand the input if all are connected.
        node.AddInput(node.Input.FirstOrDefault()?.Title);
        return node.Input.Last();
    }

    private static ConnectorViewModel GetFreeOutput(NodeViewModelBase node)
    {
        var free = node.Output.FirstOrDefault(x => !x.IsConnected);
        if (free is not null)
        {
            return free;
        }

        // Same rule for outputs: the first free output, or a newly added one titled like the
        // first.
        node.AddOutput(node.Output.FirstOrDefault()?.Title);
        return node.Output.Last();
    }

    private static void Connect(
        ICollection<ConnectionViewModel> connections,
        NodeViewModelBase sourceNode,
        ConnectorViewModel source,
        NodeViewModelBase targetNode,
        ConnectorViewModel target)
    {
        // A missing connector on either side leaves the graph unchanged.
        if (source is null || target is null)
        {
            return;
        }

        connections.Add(new ConnectionViewModel(source, target));

        // Force connector-based state to refresh so IsConnected flips true on both sides.
        sourceNode.ConnectionUpdate();
        // Without the refresh, GetFreeInput and GetFreeOutput would keep returning the same
        // connector for every later child.
        targetNode.ConnectionUpdate();
    }

    public static IEnumerable<Assembly> DetermineWorkflowAssemblies(IEnumerable<NodeViewModelBase> nodes)
    {
        // Collects the distinct assemblies that define each node's task instance type.
        var taskAssemblies = nodes
            .Select(x => x.TaskInstance)
            .AsParallel()
            .Select(x => x.GetType().Assembly)
            .Distinct()
            .ToArray();

        // Referenced names are matched against assemblies already loaded in the AppDomain with
        // ReferenceMatchesDefinition. A name with no loaded match yields null, which is filtered
        // below.
        var referencedAssemblies = taskAssemblies
                                    .SelectMany(x => x.GetReferencedAssemblies())
                                    .AsParallel()
                                    .ToArray()
                                    .Distinct()
                                    .Select(x => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(y => AssemblyName.ReferenceMatchesDefinition(x, y.GetName())))
            ;

        return taskAssemblies.Concat(referencedAssemblies).Where(x => x != null).Distinct().ToArray();
    }

    #region Private methods

    private void LoadAssembly(string file, string[] assemblyFolders, ConcurrentBag<Assembly> loadedAssemblies)
    {
        try
        {
            // GetAssemblyName reads metadata without loading. A DLL that is not a .NET assembly
            // throws, and the catch below logs that at debug level.
            var assemblyName = AssemblyName.GetAssemblyName(file).Name;
            
            // Checked by simple name here, whereas DirectCompile checks the full name.
            if (AssemblyLoaderService.IsIrrelevantAssemblyName(assemblyName))
            {
                return;
            }
            
            // Blocks on the async load because this runs inside a synchronous Parallel.ForEach
            // body.
            var loadedAssembly = _assemblyLoaderService.LoadAssemblyFileAsync(file, assemblyFolders).GetAwaiter().GetResult();
            
            loadedAssemblies.Add(loadedAssembly);
        }
        catch (Exception e)
        {
            _logger.LogDebug(e, "Failed to load assembly from {File}", file);
        }
    }

    private void ProcessViewModels(IEnumerable<NodeViewModelBase> nodes, IEnumerable<ConnectionViewModel> connections, IWorkflow workflow)
    {
        // Materialized once, since both sequences are enumerated many times during the recursive
        // walk.
        nodes = nodes.ToArray();
        connections = connections.ToArray();

        // Only the first start node is bound to the workflow's root task.
        foreach (var startNode in nodes)
        {
            if (startNode is StartNodeViewModel startNodeViewModel)
            {
                startNodeViewModel.TaskInstance = workflow.Task;
                break;
            }
        }

        // Clear all children
        ClearRelations(workflow.Task);

        // Every node's own links are also cleared, including the start node now bound to the root,
        // so no link from an earlier compile survives.
        foreach (var node in nodes)
        {
            node.TaskInstance?.ClearChildrenTasks();
            node.TaskInstance?.ClearParentTasks();
        }

        // Process Triggers to StartTask
        foreach (var taskViewModel in nodes)
        {
            if (taskViewModel is StartNodeViewModel start)
            {
                // Triggers are linked first, then downstream tasks are linked recursively.
                ProcessTriggers(start, nodes, connections, workflow);                
                ProcessTasks(start, nodes, connections, workflow);                
                break;
            }
        }

    }

    private static void ClearRelations(IWorkflowTaskBase task)
    {
        // Clears every descendant and ancestor reachable from the task. The task itself is left
        // for the caller's per-node loop.
        foreach (var child in task.GetAllChildTasks())
        {
            child.ClearChildrenTasks();
            child.ClearParentTasks();
        }
        
        foreach (var child in task.GetAllParentTasks())
        {
            child.ClearChildrenTasks();
            child.ClearParentTasks();
        }
    }

    private void ProcessTasks(NodeViewModelBase taskViewModel, IEnumerable<NodeViewModelBase> nodes, IEnumerable<ConnectionViewModel> connections, IWorkflow workflow)
    {
        // Ignore the nodegroup "node"
        if (taskViewModel.GetType() == typeof(NodeGroupTask))
        {
            return;
        }
        
        // Retrieve the output nodes
        var outputs = GetOutputs(taskViewModel, connections);
        
        foreach (var output in outputs)
        {
            // Continue only if the output is in the same graph
            if (nodes.Contains(output))
            {
                // Decision - specific setup
                if (output is DecisionTaskNodeViewModel decisionTaskNodeView)
                {
                    if (decisionTaskNodeView.TaskInstance is ConditionQueryTask task)
                    {
                        // Switch to the actual task to be able to execute queries
                        decisionTaskNodeView.TaskInstance = task;

                        // Reset the task - This will clear any lingering queries
                        decisionTaskNodeView.TaskInstance.Reset();

                        // Now link the control with its owning task
                        taskViewModel.TaskInstance.AddChildAsync(task);
                        task.AddParentAsync(taskViewModel.TaskInstance);

                        // Output[0] is the Then branch; the Else branch exists only when there is
                        // a second output.
                        var thenTaskConnection = decisionTaskNodeView.Output[0];
                        var elseTaskConnection = decisionTaskNodeView.Output.Count > 1 ? decisionTaskNodeView.Output[1] : null;

                        var thenConnection = connections.FirstOrDefault(x => x.Source == thenTaskConnection);
                        var elseConnection = connections.FirstOrDefault(x => x.Source == elseTaskConnection);
                        
                        // Clears earlier branch assignments before the current connections are
                        // applied.
                        task.ResetTasks();
                        
                        if (thenConnection is not null)
                        {
                            task.AddThenTask(thenConnection.Target.Node.TaskInstance);
                        }

                        if (elseConnection is not null)
                        {
                            task.AddElseTask(elseConnection.Target.Node.TaskInstance);
                        }
                        
                        // The recursion also links the branch targets as ordinary children of the
                        // condition task.
                        ProcessTasks(decisionTaskNodeView, nodes, connections, workflow);
                        continue;
                    }

                    // A decision node without a ConditionQueryTask falls through to the
                    // transaction and base handling below.
                    _logger.LogWarning("{Operation} - The assigned workflow task doesn't match the viewmodel or task instance isn't set. Defaulting to basic node behavior.", output);
                }

                // Try catch - specific setup
                if (output is TransactionScopeNodeViewModel transactionScopeNodeView)
                {
                    if (transactionScopeNodeView.TaskInstance is TransactionScopeTaskBase task)
                    {
                        // Switch to the actual task to be able to execute queries
                        transactionScopeNodeView.TaskInstance = task;

                        // Reset the task - This will clear any lingering queries
                        transactionScopeNodeView.TaskInstance.Reset();

                        // Now link the control with its owning task
                        taskViewModel.TaskInstance.AddChildAsync(task);
                        task.AddParentAsync(taskViewModel.TaskInstance);

                        var scopeTaskConnection = transactionScopeNodeView.Output[0];
                        // Assumes at least two outputs: scope at Output[0], conclusion at
                        // Output[1].
                        var conclusionTaskConnection = transactionScopeNodeView.Output[1];

                        var scopeConnection = connections.FirstOrDefault(x => x.Source == scopeTaskConnection);
                        var conclusionConnection = connections.FirstOrDefault(x => x.Source == conclusionTaskConnection);
                        
                        task.ResetTasks();
                        
                        if (scopeConnection is not null)
                        {
                            task.AddScopeTask(scopeConnection.Target.Node.TaskInstance);
                        }

                        if (conclusionConnection is not null)
                        {
                            task.AddConclusionTask(conclusionConnection.Target.Node.TaskInstance);
                        }
                        
                        // As with decisions, the recursion also links scope and conclusion targets
                        // as ordinary children.
                        ProcessTasks(transactionScopeNodeView, nodes, connections, workflow);
                        continue;
                    }

                    // Falls through to the base handling below.
                    _logger.LogWarning("{Operation} - The assigned workflow task doesn't match the viewmodel or task instance isn't set. Defaulting to basic node behavior.", output);
                }

                // Base task
                if (output is not null)
                {
                    // Clear the input
                    var task = output.TaskInstance;
                    output.TaskInstance = task;

                    // Reset the task - This will clear any lingering queries
                    output.TaskInstance.Reset();

                    // Link the tasks
                    taskViewModel.TaskInstance.AddChildAsync(task);
                    task.AddParentAsync(taskViewModel.TaskInstance);
                    
                    // Process async
                    ProcessTasks(output, nodes, connections, workflow);
                }
            }
        }
    }
    
    private void ProcessTriggers(NodeViewModelBase taskViewModel, IEnumerable<NodeViewModelBase> nodes, IEnumerable<ConnectionViewModel> connections, IWorkflow workflow)
    {
        // Ignore the nodegroup "node"
        if (taskViewModel.GetType() == typeof(NodeGroupTask))
        {
            return;
        }
        
        // Retrieve the input nodes
        var inputs = GetInputs(taskViewModel, connections);

        foreach (var input in inputs)
        {
            // Only direct inputs that are trigger nodes are linked; other upstream nodes are
            // ignored.
            if (input is TriggerNodeViewModel)
            {
                var trigger = (TriggerNodeViewModel)input;
                
                var triggerTask = trigger.TaskInstance;
                
                // The trigger's old links are cleared before it is added as a parent of the start
                // task.
                triggerTask.ClearChildrenTasks();
                triggerTask.ClearParentTasks();
                
                // Reset the task - This will clear any lingering queries
                trigger.TaskInstance.Reset();

                // Link the tasks
                taskViewModel.TaskInstance.AddParentAsync(trigger.TaskInstance);
            }
        }
    }

    private List<NodeViewModelBase> GetInputs(NodeViewModelBase nodeViewModelBase, IEnumerable<ConnectionViewModel> connections)
    {
        var result = new List<NodeViewModelBase>();

        // Only connected inputs are considered. For each one, only the first connection that
        // targets it is used.
        var nodes = nodeViewModelBase.Input.Where(x => x.IsConnected);

        foreach (var connectorViewModel in nodes)
        {
            var connection = connections.FirstOrDefault(x => x.Target == connectorViewModel);

            if (connection is not null)
            {
                result.Add(connection.Source.Node);
            }
        }

        return result;
    }

    private List<NodeViewModelBase> GetOutputs(NodeViewModelBase nodeViewModelBase, IEnumerable<ConnectionViewModel> connections)
    {
        var result = new List<NodeViewModelBase>();

        var nodes = nodeViewModelBase.Output.Where(x => x.IsConnected);

        foreach (var connectorViewModel in nodes)
        {
            // Only the first connection from each output connector is used, so an output wired to
            // two targets contributes a single child.
            var connection = connections.FirstOrDefault(x => x.Source == connectorViewModel);

            if (connection is not null)
            {
                result.Add(connection.Target.Node);
            }
        }

        return result;
    }

    /// <summary>
    /// After deserialization, marks any node viewmodels and task instances that fell back
    /// to generic placeholders (UnloadedNodeViewModel/UnloadedTask) with their original type names.
    /// The unresolved type names are consumed in order from the queue.
    /// </summary>
    private void MarkUnloadedItems(ProjectDataContainer container, Queue<string> unresolvedTypeNames)
    {
        foreach (var node in container.Nodes)
        {
            // A placeholder node takes the next name from the queue, if one remains.
            if (node is UnloadedNodeViewModel unloadedNodeVM)
            {
                if (unresolvedTypeNames.Count > 0)
                {
                    unloadedNodeVM.OriginalTypeName = unresolvedTypeNames.Dequeue();
                    node.HasValidationError = true;
                    node.ValidationMessage = "Node type could not be loaded: " + unloadedNodeVM.OriginalTypeName;
                }
            }

            if (node.TaskInstance is UnloadedTask unloadedTask)
            {
                // A placeholder task takes a name only if it has none yet. Example: with queue [A,
                // B], a placeholder node holding a nameless placeholder task gets A, and its task
                // gets B.
                if (string.IsNullOrEmpty(unloadedTask.OriginalTypeName) && unresolvedTypeNames.Count > 0)
                {
                    unloadedTask.OriginalTypeName = unresolvedTypeNames.Dequeue();
                }

                // The task message overwrites any node message set just above.
                unloadedTask.Name = $"⚠ Unloaded ({unloadedTask.OriginalTypeName ?? "unknown"})";
                node.HasValidationError = true;
                node.ValidationMessage = "Task type could not be loaded: " + (unloadedTask.OriginalTypeName ?? "unknown");
            }
        }
    }

    public static Type[] GenerateLookupTypes()
    {
        // Need to load all the viewmodels that will be used during deserialization
        var viewDesignerTypes = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(s =>
            {
                try
                {
                    // An assembly whose types can't be enumerated contributes nothing instead of
                    // aborting the scan.
                    return s.GetTypes();
                }
                catch (Exception)
                {
                    return [];
                }
            })
            .Where(p => p != null && typeof(NodeViewModelBase).IsAssignableFrom(p))
            .ToList();

        return Workflow.GetResolvedTaskTypes().Concat(viewDesignerTypes).ToArray();
    }
    
    #endregion

    #region Inner types (classes)

    /// <summary>
    /// ProjectJson set means the designer path. When it is null, CompiledContainer and Workflow
    /// come from a full load of the compiled data.
    /// </summary>
    private sealed class ResolvedContainerData
    {
        public string ProjectJson { get; set; }
        public ManagedWorkflowContainer CompiledContainer { get; set; }
        public IWorkflow Workflow { get; set; }
    }
    #endregion
}
