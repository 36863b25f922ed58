/*
 * Drives the project explorer: keeps the tree roots in RootDirectoryItems and opens a selected
 * workflow in the editor. Initialize supplies the EditorViewModel that directories and OpenItem
 * use, then reopens the saved working directory if it still exists. Open stores a new root and
 * starts a refresh. The refresh finds virtual file system providers by reflection on a worker
 * thread and rebuilds the tree on the UI dispatcher, local file system first.
 */
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Contracts.Services;
using Jalvivex.Workflows.Extensions.Services;
using Jalvivex.Workflows.UI.Core.Contracts.Services;
using Jalvivex.Workflows.UI.Core.Controls.ProjectBrowser;
using Jalvivex.Workflows.UI.Core.Controls.ProjectBrowser.Enums;
using Jalvivex.Workflows.UI.Core.Services;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Windows;

namespace Jalvivex.Workflows.UI.Core.ViewModels
{
    public sealed class ProjectExplorerViewModel : ObservableObject
    {
        private readonly object _padLock = new();

        private readonly ILogger<ProjectExplorerViewModel> _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly IGeneralSettingsService _settingsService;
        private EditorViewModel _editorViewModel;

        public ObservableCollection<object> RootDirectoryItems
        {
            get => _rootDirectoryItems;
            set => SetField(ref _rootDirectoryItems, value);
        }

        private ObservableCollection<object> _rootDirectoryItems = [];

        // Prevent concurrent updates, use an Interlocked operation

        private int _isUpdating; public ProjectExplorerViewModel(IServiceProvider serviceProvider, ILoggerFactory loggerFactory, IGeneralSettingsService settingsService)
        {
            _logger = loggerFactory.CreateLogger<ProjectExplorerViewModel>();
            _serviceProvider = serviceProvider;
            _settingsService = settingsService;
        }

        // -------------------------------------------------
        // Public API
        // -------------------------------------------------
        public void Initialize(EditorViewModel editorViewModel)
        {
            // Stored before Open so that the directories built during the refresh receive the
            // editor.
            _editorViewModel = editorViewModel;
            // Load setting if exists
            _settingsService.Load();
            if (Directory.Exists(_settingsService.Settings.WorkingDirectory))
            {
                Open(_settingsService.Settings.WorkingDirectory);
            }
        }
        public void Open(string root)
        {
            // Switch to new root and refresh
            _settingsService.Settings.WorkingDirectory = root;
            // This returns at its first await, so the setting is saved while discovery is still
            // running. The local node reads WorkingDirectory only when the dispatched rebuild
            // runs.
            UpdateVirtualFileSystems();
            // update the setting
            _settingsService.Save();
        }

        public void OpenItem(ProjectItemBase selectedItem)
        {
            try
            {
                // A null item, a missing editor or an item without a file entry is ignored without
                // logging.
                if (selectedItem != null && _editorViewModel != null && selectedItem.VirtualFileItem != null)
                {
                    // FileName is assigned before the workflow is read. If Read or the leaf cast
                    // throws, the editor keeps the new name and the error is only logged.
                    IVirtualFileSystem virtualFileSystem = selectedItem.FileSystem.GetInstance(_serviceProvider);
                    // Update the editor file name
                    _editorViewModel.FileName = selectedItem.VirtualFileItem.ResourceIdentifier;
                    // Open workflow
                    _editorViewModel.OpenWorkflow(virtualFileSystem.Read((IVirtualFileSystemLeaf)selectedItem.VirtualFileItem), false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error opening project item '{ResourceId}'", selectedItem?.VirtualFileItem?.ResourceIdentifier);
            }
        }

        // -------------------------------------------------
        // Internals
        // -------------------------------------------------

        public async void UpdateVirtualFileSystems()
        {
            // _isUpdating is 1 while a refresh runs. A call arriving in that time returns at once
            // and is dropped, not queued.
            if (Interlocked.CompareExchange(ref _isUpdating, 1, 0) != 0)
                return;
            {
                try
                {
                    // Compute model OFF the UI thread
                    var fileSystems = await Task.Run(GetFileSystems);
                    // Update UI on UI thread
                    UpdateUi(fileSystems);
                }
                finally
                {
                    // UpdateUi only queues work on the dispatcher, so the flag is cleared before
                    // the tree is rebuilt. The guard covers discovery, not the rebuild.
                    Interlocked.Exchange(ref _isUpdating, 0);
                }
            }
        }

        private void UpdateUi(List<IVirtualFileSystem> fileSystems)
        {
            // Not awaited. All collection changes happen inside this callback on the UI thread.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                RootDirectoryItems.Clear();
                // Setup local file system as the first item
                var localFs = CreateLocalFileSystemNode();
                // If creating the local node failed, it is null here and is still added as the
                // first entry.
                RootDirectoryItems.Add(localFs);
                foreach (var fileSystem in fileSystems)
                {
                    // Only providers reporting the FileSystem type are shown; every other discovered
                    // provider is skipped.
                    if (fileSystem.Type == VirtualFileSystemType.FileSystem)
                    {
                        // Construct the user directory, expanded by default, and set its data source
                        try
                        {
                            // Each provider has its own try block, so one that fails to resolve or
                            // list is logged and skipped while the rest still load.
                            var fs = fileSystem.GetInstance(_serviceProvider);
                            var directory = new UserDirectory() { IsExpanded = true, ServiceProvider = _serviceProvider, Name = fs.Name };
                            var rootNode = fs.GetRootNode();
                            directory.Setup(_editorViewModel, fs, rootNode.ResourceIdentifier);
                            RootDirectoryItems.Add(directory);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to load virtual file system");
                        }
                    }
                }
            });
        }

        internal static List<IVirtualFileSystem> GetFileSystems()
        {
            // Only assemblies already loaded into the current domain are scanned. An assembly
            // whose GetTypes throws adds no types.
            return AssemblyLoaderService.FilterIrrelevantAssemblies(AppDomain.CurrentDomain.GetAssemblies())
                .SelectMany(x => { try { return x.GetTypes(); } catch (Exception) { return []; } })
                .Where(x => x.IsAssignableTo(typeof(IVirtualFileSystem)) && !x.IsInterface && !x.IsAbstract && x != typeof(LocalFileSystem))
                .Select(x => (IVirtualFileSystem)Activator.CreateInstance(x))
                .ToList();
        }

        // ----------------------------------
        // Local File System Directory Setup 
        // ----------------------------------

        private UserDirectory CreateLocalFileSystemNode()
        {
            try
            {
                // Rooted at the saved WorkingDirectory. When that is empty or whitespace,
                // UserDirectory falls back to the file system's root node.
                var localFs = new LocalFileSystem().GetInstance(_serviceProvider);
                var directory = new UserDirectory { IsExpanded = true, ServiceProvider = _serviceProvider, Name = localFs.Name };
                directory.Setup(_editorViewModel, localFs, _settingsService.Settings.WorkingDirectory);
                return directory;
            }
            catch (Exception ex)
            {
                // Returns null instead of throwing, so a failure here does not stop the other
                // providers from being listed.
                _logger.LogWarning(ex, "Failed to create local file system node");
                return null;
            }
        }
    }
}
