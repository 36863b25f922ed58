/*
 * Maps the local disk onto the virtual file system contract, and every operation works directly on
 * the path stored in each item's ResourceIdentifier. GetItems builds the tree: it adds leaves for
 * the files that match the pattern, then nodes for the subdirectories, and fills each node's
 * Children by calling itself again. Save overwrites the leaf's own file in place without asking
 * the user. The root node points at the process's current directory, which is read each time
 * GetRootNode is called.
 */
using Jalvivex.Workflows.Contracts.Services;

namespace Jalvivex.Workflows.UI.Core.Services
{
    public sealed class LocalFileSystem : IVirtualFileSystem
    {
        public object? Tag { get; set; }

        /// <summary>
        /// This property has no initializer or setter, so it always holds the default value of
        /// VirtualFileSystemType.
        /// </summary>
        public VirtualFileSystemType Type { get; }

        public string Name { get; } = "Local File System";

        public string Description { get; } = "Reflects a directory or drive on the local file system";

        public IVirtualFileSystemNode GetRootNode()
        {
            return new VirtualFileSystemNode()
            {
                Name = "Root",
                ResourceIdentifier = Directory.GetCurrentDirectory(),
            };
        }

        public IVirtualFileSystem GetInstance(IServiceProvider serviceProvider)
        {
            return new LocalFileSystem();
        }

        public IEnumerable<IVirtualFileSystemItem> GetItems(string resourceIdentifier, bool recursive = true, string pattern = "*.*")
        {
            List<IVirtualFileSystemItem> l = [];
            // DirectoryInfo does not check that the path exists, and a missing directory only
            // surfaces as an exception from GetFiles.
            var di = new DirectoryInfo(resourceIdentifier);

            var fileInfos = di.GetFiles(pattern);
            foreach (var subfileInfo in fileInfos)
            {
                var leaf = new VirtualFileSystemLeaf()
                {
                    Name = subfileInfo.Name,
                    ResourceIdentifier = subfileInfo.FullName,
                };
                l.Add(leaf);
            }

            var directoryInfos = di.GetDirectories();
            foreach (var subdirectoryInfo in directoryInfos)
            {
                var node = new VirtualFileSystemNode
                {
                    Name = subdirectoryInfo.Name,
                    ResourceIdentifier = subdirectoryInfo.FullName,
                };
                // When recursive is false, the listing stops at direct children, and subdirectory
                // nodes are returned without their contents being read.
                if (recursive)
                {
                    node.Children = GetItems(subdirectoryInfo.FullName);
                }
                l.Add(node);
            }

            return l;
        }

        public byte[] Read(IVirtualFileSystemLeaf leaf)
        {
            return File.ReadAllBytes(leaf.ResourceIdentifier);
        }

        public void Save(IVirtualFileSystemLeaf leaf, byte[] data)
        {
            // WriteAllBytes creates the file or replaces its whole contents. It does not create
            // missing directories.
            File.WriteAllBytes(leaf.ResourceIdentifier, data);
        }

        public void Delete(IVirtualFileSystemLeaf leaf)
        {
            File.Delete(leaf.ResourceIdentifier);
        }

        public IVirtualFileSystemNode CreateNode(string name, IVirtualFileSystemNode? parent = null)
        {
            // Without a parent, the new directory is placed under the current working directory.
            var node = new VirtualFileSystemNode()
            {
                Name = name,
                ResourceIdentifier = parent != null ? Path.Combine(parent.ResourceIdentifier, name) : Path.Combine(Directory.GetCurrentDirectory(), name)
            };

            Directory.CreateDirectory(node.ResourceIdentifier);

            return node;
        }

        public void DeleteNode(IVirtualFileSystemNode node)
        {
            // This deletes recursively, so every file and subfolder under the node is removed as
            // well.
            Directory.Delete(node.ResourceIdentifier, true);
        }
    }
}
