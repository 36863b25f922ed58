/*
 * Builds the project explorer's tree of view models from a virtual file system.
 * UserDirectory.Setup stores the file system and root identifier, then lists that directory at
 * once. Leaf items become UserFile entries, and node items become child UserDirectory objects that
 * run the same Setup, so the whole tree below the root is built eagerly in one call. Assigning
 * VirtualFileItem on the shared base refreshes Name and Icon. Items is the combined list a tree
 * view binds to.
 */
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Contracts.Services;
using Jalvivex.Workflows.UI.Core.Controls.ProjectBrowser;
using Jalvivex.Workflows.UI.Core.Controls.ProjectBrowser.Enums;
using Jalvivex.Workflows.UI.Core.Services;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace Jalvivex.Workflows.UI.Core.ViewModels
{
    /// <summary>
    /// Setup passes ServiceProvider to GetInstance, so each caller in this document assigns that
    /// property before calling Setup. If listing throws, the error is traced and the collections
    /// keep whatever was filled before the failure.
    /// </summary>
    public class UserDirectory : ProjectItemBase
    {
        string _rootResourceIdentifier;
        IVirtualFileSystem _virtualFileSystem;
        ObservableCollection<UserFile> _files = [];
        ObservableCollection<ProjectItemBase> _items = [];
        ObservableCollection<UserDirectory> _subfolders = [];

        public ObservableCollection<UserFile> Files 
        {
            get => _files;
            set => SetField(ref _files, value);
        }

        public ObservableCollection<UserDirectory> Subfolders
        {
            get => _subfolders;
            set => SetField(ref _subfolders, value);
        }

        public ObservableCollection<ProjectItemBase> Items
        {
            get => _items;
            set => SetField(ref _items, value);
        }

        public EditorViewModel EditorViewModel { get; set; }

        public void Setup(EditorViewModel editorViewModel, IVirtualFileSystem virtualFileSystem, string rootResourceIdentifier = null)
        {
            _rootResourceIdentifier = rootResourceIdentifier;
            _virtualFileSystem = virtualFileSystem;
            EditorViewModel = editorViewModel;
            Update();
        }

        private void Update()
        {
            IVirtualFileSystem virtualFileSystem;

            try
            {
                virtualFileSystem = _virtualFileSystem.GetInstance(ServiceProvider);
                if (string.IsNullOrWhiteSpace(_rootResourceIdentifier))
                    _rootResourceIdentifier = virtualFileSystem.GetRootNode().ResourceIdentifier;

                // Only entries matching *.awf are requested here. Depth comes from the recursive
                // Setup on each child folder below, not from this call.
                var items = virtualFileSystem.GetItems(_rootResourceIdentifier, false, "*.awf");

                Files = new ObservableCollection<UserFile>(items.Where(x => x.GetType().IsAssignableTo(typeof(IVirtualFileSystemLeaf))).Select(f => new UserFile() { VirtualFileItem = f, FileSystem = virtualFileSystem }));
                // Children receive the unresolved file system and resolve it again in their own
                // Update, and their FileSystem is set only after their Setup has returned.
                Subfolders = new ObservableCollection<UserDirectory>(items.Where(x => x.GetType().IsAssignableTo(typeof(IVirtualFileSystemNode))).Select(f => { var x = new UserDirectory() { VirtualFileItem = f, ServiceProvider = ServiceProvider }; x.Setup(EditorViewModel, _virtualFileSystem, f.ResourceIdentifier); x.FileSystem = virtualFileSystem; x.IsExpanded = true; return x; }));
                // Folders with no workflow files at any depth are dropped.
                Subfolders = new ObservableCollection<UserDirectory>(Subfolders.Where(x => x.Items.Any()));

                // Folders are added before files, so a bound tree lists subfolders first.
                foreach (var folder in Subfolders)
                {
                    Items.Add(folder);
                }

                foreach (var file in Files)
                {
                    Items.Add(file);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"Failed to list directory '{_rootResourceIdentifier}': {ex}");
            }
        }
    }

    public abstract class ProjectItemBase : ObservableObject
    {
        ImageSource _icon;
        bool _isExpanded;
        string _name;
        IVirtualFileSystemItem _virtualFileItem;

        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        public IServiceProvider ServiceProvider { get; set; }

        public ImageSource Icon
        {
            get => _icon;
            set => SetField(ref _icon, value);
        }

        public IVirtualFileSystemItem VirtualFileItem
        {
            get => _virtualFileItem;
            set
            {
                // Update runs after every assignment, even when SetField sees no change. It reads
                // the item's Name, so the value must not be null.
                SetField(ref _virtualFileItem, value);
                Update();
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetField(ref _isExpanded, value);
        }

        public IVirtualFileSystem FileSystem { get; set; }

        /// <summary>
        /// Name and Icon come from the item alone. A Name set earlier in an object initializer is
        /// overwritten whenever VirtualFileItem is assigned afterwards.
        /// </summary>
        private void Update()
        {
            Icon = ImageService.GetImageSource(VirtualFileItem, ItemState.Normal);
            Name = VirtualFileItem.Name;
        }
    }

    /// <summary>
    /// Leaf entry with no state of its own. Its parent sets VirtualFileItem and the resolved
    /// FileSystem, which OpenItem uses to read the workflow.
    /// </summary>
    public class UserFile : ProjectItemBase
    {
        private void Update()
        {

        }
    }
}
