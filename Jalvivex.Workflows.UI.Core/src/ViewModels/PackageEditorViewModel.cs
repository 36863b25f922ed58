/*
 * Lets the user find workflow packages on a NuGet feed, add, update or remove them in the editor's
 * package list, and load their assemblies so the editor can offer their tasks and triggers. The
 * package list is the editor's own collection, taken in the constructor, so every add or remove
 * here changes the editor's packages. Add either updates a same-named entry or appends a new one,
 * then InstallPackage fetches the package, loads each returned file through the assembly loader
 * service and hands the loaded assemblies to the editor. Searches go through GetPackageAsync
 * against Source, and background steps reach Packages through the application dispatcher when they
 * read or update entries.
 */
using Jalvivex.Workflows.Contracts.Dto;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Extensions.Services;
using Jalvivex.Workflows.UI.Core.Shared;
using Microsoft.Extensions.Logging;
using NuGet.Protocol.Core.Types;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

public class PackageEditorViewModel : ObservableObject
{
    /// <summary>
    /// Holds an empty collection only until the constructor replaces it with the editor's package
    /// collection.
    /// </summary>
    private ObservableCollection<ManagedWorkflowPackageInformation> _packages = new();
    /// <summary>
    /// Held only in UpdateAll, around starting each package's search; the continuations run after
    /// it is released.
    /// </summary>
    private readonly object _lock = new object();
    private ManagedWorkflowPackageInformation? _selectedPackage;
    private string? _packageName;
    private string? _version;
    /// <summary>
    /// Feed index used for every search and stored as the source of newly added packages; defaults
    /// to the public NuGet v3 feed.
    /// </summary>
    private string _source = "https://api.nuget.org/v3/index.json";
    private readonly IAssemblyLoaderService? _assemblyLoaderService;
    private readonly EditorViewModel? _editorViewModel;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Task libraries found on the feed that are not yet in Packages; rebuilt by LoadExtensions.
    /// </summary>
    private ObservableCollection<JalvivexExtensionItem> _availableExtensions = new ObservableCollection<JalvivexExtensionItem>();

    public ObservableCollection<ManagedWorkflowPackageInformation> Packages
    {
        get => _packages;
        set => SetField(ref _packages, value);
    }

    public ManagedWorkflowPackageInformation? SelectedPackage
    {
        get => _selectedPackage;
        set
        {
            // A non-null selection copies its name and version into the editor fields, so a
            // following Add acts on that entry; a null selection leaves the fields as they are.
            SetField(ref _selectedPackage, value);
            if (value == null) return;

            PackageName = value.Name;
            Version = value.Version;
        }
    }

    public INodifyCommand AddCommand { get; set; }
    public INodifyCommand RemoveCommand { get; set; }
    public INodifyCommand CloseCommand { get; set; }
    public INodifyCommand GetLatestCommand { get; set; }
    public INodifyCommand UpdateAllCommand { get; set; }

    public ObservableCollection<JalvivexExtensionItem> AvailableExtensions
    {
        get => _availableExtensions;
        private set => SetField(ref _availableExtensions, value);
    }

    public INodifyCommand AddExtensionCommand { get; }

    public string? PackageName
    {
        get => _packageName;
        set => SetField(ref _packageName, value);
    }

    public string? Version
    {
        get => _version;
        set => SetField(ref _version, value);
    }

    public string Source
    {
        get => _source;
        set => SetField(ref _source, value);
    }

    /// <summary>
    /// Packages is assigned before LoadExtensions starts, because the extension list is built by
    /// comparing search results with the installed packages.
    /// </summary>
    public PackageEditorViewModel(
        EditorViewModel editorViewModel,
        IAssemblyLoaderService assemblyLoaderService,
        ILoggerFactory loggerFactory)
    {
        _editorViewModel = editorViewModel;
        _assemblyLoaderService = assemblyLoaderService;
        _loggerFactory = loggerFactory;
        Packages = _editorViewModel.Packages;

        // Add and GetLatest are wrapped in lambdas because Add returns a Task and GetLatest has an
        // optional parameter, so neither method group converts to a parameterless action.
        AddCommand = new DelegateCommand(() => Add());
        RemoveCommand = new DelegateCommand(Remove);
        CloseCommand = new DelegateCommand(Close);
        GetLatestCommand = new DelegateCommand(() => GetLatest());
        UpdateAllCommand = new DelegateCommand(UpdateAll);
        AddExtensionCommand = new DelegateCommand<JalvivexExtensionItem>(AddExtension);

        LoadExtensions();
    }

    private void LoadExtensions()
    {
        // Runs without being awaited; the view sees the result only when AvailableExtensions is
        // replaced at the end.
        _ = Task.Run(async () =>
        {
            // Keeps only packages with the given owner whose id has the task-library prefix; the
            // display name drops that prefix, e.g. "Jalvivex.Workflows.Tasks.Http" shows as "Task
            // Library - Http".
            var nugetPackages = new ObservableCollection<JalvivexExtensionItem>(
              (await GetPackageAsync("Jalvivex.Workflows.Tasks."))
              .Where(x => string.Equals(x.Owners.ToLower(), "Sample.Owner".ToLower(), StringComparison.InvariantCultureIgnoreCase) && x.Identity.Id.StartsWith("Jalvivex.Workflows.Tasks."))
              .Select(x => new JalvivexExtensionItem()
              {
                  Id = x.Identity.Id,
                  DisplayName = $"Task Library - {x.Identity.Id.Replace("Jalvivex.Workflows.Tasks.", string.Empty)}",
                  ToolTip = x.Description
              }).ToArray());

            var extensions = new ObservableCollection<JalvivexExtensionItem>();
            // Packages belongs to the UI thread, so it is copied through the dispatcher; the loop
            // below then works on this snapshot and not on the live collection.
            var installed = Application.Current.Dispatcher.Invoke(() => Packages.ToList());

            // A feed item whose id equals an installed package's name, ignoring case, is left out.
            foreach (var item in nugetPackages!)
            {
                // Check if an extension is installed
                if (installed.Any(x => string.Equals(x.Name, item.Id, StringComparison.CurrentCultureIgnoreCase)))
                {
                    // Skip
                    continue;
                }

                extensions.Add(item);
            }

            // Replacing the whole collection raises one property change, so the view rebinds to
            // the new list.
            AvailableExtensions = extensions;
        });
    }

    /// <summary>
    /// Reuses Add with the version "latest". Add puts the entry into Packages before its install
    /// finishes, so the list rebuilt right after already leaves this extension out.
    /// </summary>
    private void AddExtension(JalvivexExtensionItem ext)
    {
        if (ext == null) return;

        PackageName = ext.Id;
        Version = "latest";

        Add();
        LoadExtensions();
    }

    /// <summary>
    /// Updates all package registrations
    /// </summary>
    private void UpdateAll()
    {
        // Each package gets its own search and continuation, which sets and resets the busy state
        // for that package only, so several updates can overlap.
        foreach (var package in Packages)
        {
            lock (_lock)
            {
                _ = GetPackageAsync(package.Name)
                .ContinueWith(a =>
                {
                    try
                    {
                        _editorViewModel!.SetBusyState($"Updating '{package.Name}' ...");
                        // The first search result is taken as the latest version.
                        var latest = a.Result.FirstOrDefault();
                        if (latest != null)
                        {
                            // The result is matched to an installed package by its id, ignoring
                            // case.
                            var existing = Packages.FirstOrDefault(x => string.Equals(x.Name, latest.Identity.Id, StringComparison.CurrentCultureIgnoreCase));
                            if (existing != null)
                            {
                                // The found id and version are passed explicitly so UpdatePackage
                                // does not fall back to the editor fields; the entry keeps its own
                                // source.
                                UpdatePackage(existing, latest.Identity.Id, latest.Identity.Version.ToString(), existing.Source);
                                InstallPackage(existing);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        _editorViewModel!.ResetBusyState();
                    }
                });
            }
        }
    }

    /// <summary>
    /// Retrieves and shows the latest package
    /// </summary>
    /// <param name="packageName"></param>
    private void GetLatest(string? packageName = null)
    {
        // Without an argument the editor's PackageName is searched. The continuation writes the
        // first result's id and version into the fields, or "<NOT FOUND>" into both when the
        // search returns nothing.
        _ = GetPackageAsync(packageName ?? PackageName!)
            .ContinueWith(a =>
            {
                var latest = a.Result.FirstOrDefault();
                if (latest == null)
                {
                    PackageName = "<NOT FOUND>";
                    Version = "<NOT FOUND>";
                    return;
                }

                PackageName = latest.Identity.Id;
                Version = latest.Identity.Version.ToString();
            });
    }

    private void Close()
    {
    }

    /// <summary>
    /// Only takes the entry out of the shared list; nothing here unloads assemblies already loaded
    /// from it.
    /// </summary>
    private void Remove()
    {
        if (SelectedPackage == null) return;
        Packages.Remove(SelectedPackage);
    }

    /// <summary>
    /// Blank name or version returns a completed task and changes nothing. A name already listed,
    /// ignoring case, updates that entry from the editor fields instead of adding a second one. The
    /// fields are cleared as soon as the install has started; the returned task completes when the
    /// install does.
    /// </summary>
    public Task Add()
    {
        if (string.IsNullOrWhiteSpace(PackageName) || string.IsNullOrWhiteSpace(Version)) return Task.CompletedTask;

        var existing = Packages.FirstOrDefault(x => string.Equals(x.Name, PackageName, StringComparison.CurrentCultureIgnoreCase));
        if (existing != null)
        {
            UpdatePackage(existing);
        }
        else
        {
            existing = new ManagedWorkflowPackageInformation()
            {
                Name = PackageName,
                Version = Version,
                Source = Source
            };
            Packages.Add(existing);
        }

        var install = InstallPackage(existing);

        PackageName = string.Empty;
        Version = string.Empty;

        return install;
    }

    /// <summary>
    /// Runs on the thread pool, and the busy state is reset in finally whether the fetch returns
    /// null, throws or succeeds. Each returned file is loaded on its own, so a file that fails to
    /// load does not stop the others, and only assemblies that loaded are passed to the editor.
    /// </summary>
    private Task InstallPackage(ManagedWorkflowPackageInformation existing)
    {
        return Task.Run(async () =>
        {
            _editorViewModel.SetBusyState($"Installing package '{existing.Name}' ...");

            try
            {
                var service = new NugetPackageServiceAdvanced(_loggerFactory);
                var output = await service.GetNugetPackageAsync(existing.Name, existing.Version, existing.TargetFramework, existing.Source);
                if (output == null)
                    return;

                var assemblies = new List<Assembly>();
                if (output != null)
                {
                    foreach (var item in output)
                    {
                        try
                        {
                            var assembly = await _assemblyLoaderService!.LoadAssemblyFileAsync(item);
                            if (assembly != null)
                                assemblies.Add(assembly);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }

                if (assemblies != null)
                    _editorViewModel.CreateAvailableTasksAndTriggers(assemblies);
            }
            finally
            {
                _editorViewModel.ResetBusyState();
            }
        });
    }

    /// <summary>
    /// Updates an existing package with the given values, falling back to the current editor values
    /// </summary>
    /// <param name="existing">The existing <see cref="ManagedWorkflowPackageInformation"/> to modify</param>
    /// <param name="packageName">The new package name</param>
    /// <param name="version"></param>
    /// <param name="source"></param>
    private void UpdatePackage(ManagedWorkflowPackageInformation existing, string? packageName = null, string? version = null, string? source = null)
    {
        // Runs on the dispatcher because UpdateAll calls it from a background continuation. A null
        // argument falls back to the editor's Version or PackageName, and the source to the
        // entry's own. Removing and reinserting the entry at the same index makes the list raise
        // change notifications so the view shows the new values; selecting it then copies its name
        // and version back into the editor fields.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Update existing with new
            existing.Version = version ?? Version!;
            existing.Name = packageName ?? PackageName!;
            existing.Source = source ?? existing.Source;

            var index = Packages.IndexOf(existing);
            Packages.Remove(existing);
            Packages.Insert(index, existing);
            SelectedPackage = existing;
        });
    }

    /// <summary>
    /// Creates a new package service for each call and searches Source for the id.
    /// </summary>
    public async Task<IEnumerable<IPackageSearchMetadata>> GetPackageAsync(string id, CancellationToken cancellationToken = default)
    {
        var service = new NugetPackageServiceAdvanced(_loggerFactory);
        var results = await service.SearchForPackagesAsync(id, Source, CancellationToken.None);
        return results.Cast<IPackageSearchMetadata>() ?? Enumerable.Empty<IPackageSearchMetadata>();
    }
}

/// <summary>
/// One task library offered for install: Id is the package id handed to Add, DisplayName and
/// ToolTip are shown in the list.
/// </summary>
public class JalvivexExtensionItem : ObservableObject
{
    private string? _displayName;
    private string? _id;
    private string? _toolTip;

    public string? DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value);
    }

    public string? Id
    {
        get => _id;
        set => SetField(ref _id, value);
    }

    public string? ToolTip
    {
        get => _toolTip;
        set => SetField(ref _toolTip, value);
    }

    public override string ToString()
    {
        return $"{DisplayName} - {Id}";
    }
}
