/*
 * Exposes a local directory tree as virtual file system items for compiled workflows, and writes
 * compiled output to a file that the user picks in a save dialog. GetItems turns a directory into
 * leaves for its files followed by nodes for its subdirectories, and descends into each
 * subdirectory when recursive is set. Read, Delete, CreateNode and DeleteNode act directly on the
 * path held in ResourceIdentifier, so that string is the only link between an item and the disk.
 * The root is the process's current directory at the moment GetRootNode is called.
 */
using Jalvivex.Workflows.Contracts.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace Jalvivex.Workflows.UI.Core.Services
{
    public sealed class CompiledWorkflowLocalFileSystem : IVirtualFileSystem
    {
        public object? Tag { get; set; }

        public string Name { get; } = "Local File System";

        public string Description { get; } = "Reflects a directory or drive on the local file system";
        public VirtualFileSystemType Type { get; } = VirtualFileSystemType.CompiledWorkflows;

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
            return new CompiledWorkflowLocalFileSystem();
        }

        public IEnumerable<IVirtualFileSystemItem> GetItems(string resourceIdentifier, bool recursive = true, string pattern = "*.*")
        {
            // Files matching pattern are added first, then every subdirectory. An empty directory
            // yields an empty list, and a missing one makes GetFiles throw
            // DirectoryNotFoundException.
            List<IVirtualFileSystemItem> l = [];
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
                // The recursion is depth-first, so each subdirectory's whole subtree is built
                // before its next sibling is added.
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
            // The destination comes from the dialog rather than from the leaf's path, so the user
            // decides where the bytes are written.
            SaveFileDialog saveFileDialog = new()
            {
                Filter = "JALVIVEX CORE Workflow (*.awfc)|*.awfc|All Files (*.*)|*.*",
                FilterIndex = 0,
                RestoreDirectory = true
            };

            // ShowDialog returns a nullable bool, so both false and null count as a cancel, and
            // nothing is written in either case.
            if (saveFileDialog.ShowDialog() == true)
            {
                File.WriteAllBytes(saveFileDialog.FileName, data);
            }
        }

        public void Delete(IVirtualFileSystemLeaf leaf)
        {
            File.Delete(leaf.ResourceIdentifier);
        }

        public IVirtualFileSystemNode CreateNode(string name, IVirtualFileSystemNode? parent = null)
        {
            // With a parent, the path nests under the parent's path, so parent "C:\wf" and name
            // "Sub" give "C:\wf\Sub". Without a parent, it nests under the current directory.
            var node = new VirtualFileSystemNode()
            {
                Name = name,
                ResourceIdentifier = parent != null ? Path.Combine(parent.ResourceIdentifier, name) : Path.Combine(Directory.GetCurrentDirectory(), name)
            };

            // CreateDirectory also creates any missing parent directories and does not fail if the
            // directory already exists, so calling this for an existing name returns a node for
            // it.
            Directory.CreateDirectory(node.ResourceIdentifier);

            return node;
        }

        public void DeleteNode(IVirtualFileSystemNode node)
        {
            // The true flag deletes the directory together with all files and subdirectories
            // beneath it.
            Directory.Delete(node.ResourceIdentifier, true);
        }
    }
}
