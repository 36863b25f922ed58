/*
 * Deploys a compiled workflow as a self-contained folder that holds the command-line runner and
 * the workflow file, and can launch the runner straight away. Save drives the whole exchange with
 * the user: it picks a folder, confirms that the folder will be cleared, deals with processes that
 * are locking it, calls CreatePackage, reports the outcome and may start the runner. CreatePackage
 * wipes the target folder, copies every file from the Dependencies folder next to the application
 * into it, and writes the workflow bytes under a workflows subfolder. Listing, reading and
 * deletion behave like a plain local file system rooted at the current directory.
 */
using Jalvivex.Workflows.Contracts.Services;
using Jalvivex.Workflows.Tasks.Windows.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace Jalvivex.Workflows.UI.Core.Services
{
    public sealed class ReadyToRunCompiledWorkflowLocalFileSystem : IVirtualFileSystem
    {
        /// <summary>
        /// The runner executable has to be among the copied dependencies, because Save looks for it
        /// by this name in the target folder before launching.
        /// </summary>
        private readonly string CliRunnerExeFileName = "Jalvivex.Workflows.Cli.exe";
        /// <summary>
        /// This is the source tree that CopyFilesRecursively mirrors into each package, and it is
        /// resolved against the application's base directory rather than the current directory.
        /// </summary>
        private readonly string CliRunnerPath = Path.Combine(AppContext.BaseDirectory, "Dependencies");

        public object? Tag { get; set; }

        public string Name { get; } = "Ready-To-Run Package";

        public string Description { get; } = "Creates a Ready-To-Run package.";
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
            return new ReadyToRunCompiledWorkflowLocalFileSystem();
        }

        public IEnumerable<IVirtualFileSystemItem> GetItems(string resourceIdentifier, bool recursive = true, string pattern = "*.*")
        {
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

        /// <summary>
        /// Each early return here leaves the target folder untouched, except after the clearing
        /// confirmation, where a failed CreatePackage may leave it partly deleted or partly filled.
        /// </summary>
        public void Save(IVirtualFileSystemLeaf leaf, byte[] data)
        {
            OpenFolderDialog folderDialog = new()
            {
                InitialDirectory = Path.GetDirectoryName(leaf.ResourceIdentifier),
            };

            if (folderDialog.ShowDialog() == true)
            {
                // The default button is Cancel, so pressing Enter or closing the box aborts before
                // anything is deleted.
                if (MessageBox.Show(
                        $"The contents of the target folder will be cleared. {Environment.NewLine}Are you sure to proceed?",
                        "Ready-To-Run Deployment",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Warning,
                        MessageBoxResult.Cancel) != MessageBoxResult.OK)
                {
                    return;
                }

                // Processes holding files in the folder are found before the clearing step,
                // because a locked file would make the recursive delete in CreatePackage throw.
                var lockingProcesses = RestartManagerService.FindLockingProcesses(folderDialog.FolderName);
                if (lockingProcesses.Count > 0)
                {
                    var processNames = string.Join(Environment.NewLine,
                        lockingProcesses.Select(p => $"  • {p.ProcessName} (PID: {p.Id})"));
                    var retryResult = MessageBox.Show(
                        $"The following processes are running from the target folder and may prevent deployment:{Environment.NewLine}{Environment.NewLine}{processNames}{Environment.NewLine}{Environment.NewLine}Do you want to terminate them and continue?",
                        "Ready-To-Run Deployment",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No);

                    if (retryResult == MessageBoxResult.Yes)
                    {
                        foreach (var process in lockingProcesses)
                        {
                            // A failed kill is ignored, and the wait is capped at five seconds per
                            // process, so deployment goes on and any file that is still locked
                            // shows up later as a deployment failure. Each process handle is
                            // disposed in either case.
                            try { process.Kill(); process.WaitForExit(5000); }
                            catch (Exception) { }
                            finally { process.Dispose(); }
                        }
                    }
                    else
                    {
                        // When the user declines, the handles are still released before the method
                        // returns without deploying.
                        foreach (var process in lockingProcesses)
                        {
                            process.Dispose();
                        }
                        return;
                    }
                }

                // Any exception from clearing, copying or writing is shown to the user rather than
                // passed up, and the run prompt is skipped.
                try
                {
                    CreatePackage(folderDialog.FolderName, leaf, data);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Deployment failed: {ex.Message}", "Ready-To-Run Deployment", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                var result = MessageBox.Show(
                        $"Deployment finished. {Environment.NewLine}Do you want to run the workflow?",
                        "Ready-To-Run Deployment",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information,
                        MessageBoxResult.No);
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                // The runner is looked for in the package folder, not in the dependencies source,
                // so a package without the executable is reported instead of launched.
                var cliTargetPath = Path.Combine(folderDialog.FolderName, CliRunnerExeFileName);

                if (!File.Exists(cliTargetPath))
                {
                    MessageBox.Show($"The file '{CliRunnerExeFileName}' does not exist in the target folder.", "Ready-To-Run Deployment", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Shell execute starts the runner as a separate program with the package folder as
                // its working directory, and this method does not wait for it.
                Process.Start(new ProcessStartInfo()
                {
                    FileName = cliTargetPath,
                    UseShellExecute = true,
                    WorkingDirectory = folderDialog.FolderName,
                });
            }
        }

        public void Delete(IVirtualFileSystemLeaf leaf)
        {
            File.Delete(leaf.ResourceIdentifier);
        }

        public IVirtualFileSystemNode CreateNode(string name, IVirtualFileSystemNode? parent = null)
        {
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
            Directory.Delete(node.ResourceIdentifier, true);
        }

        private void CreatePackage(string folderName, IVirtualFileSystemLeaf leaf, byte[] data)
        {
            // The workflow bytes always go into the "workflows" subfolder of the chosen folder.
            var workflowFolder = Path.Combine(folderName, "workflows");

            // If the folder exists, it is deleted in full and this method calls itself once more.
            // On that second pass the folder is missing, so CreateDirectory on the nested
            // workflows path recreates both levels.
            if (!Directory.Exists(folderName))
            {
                Directory.CreateDirectory(workflowFolder);
            }
            else
            {
                Directory.Delete(folderName, true);
                CreatePackage(folderName, leaf, data);
                return;
            }
            
            // The dependency files are copied over the fresh folder with overwrite enabled, and
            // any workflows folder they contain merges with the one created above.
            CopyFilesRecursively(CliRunnerPath, folderName);

            var workflowName = Path.GetFileName(leaf.ResourceIdentifier);

            // The leaf's file name gets ".awfc" appended, so a leaf at "C:\src\Demo" is written to
            // "<folder>\workflows\Demo.awfc".
            var workflowPackagePath = Path.Combine(workflowFolder, workflowName) + ".awfc";

            // This empties the workflows folder of any files that came from the copied
            // dependencies, so the new file is the only one at that level. Files that cannot be
            // deleted are left in place.
            foreach (var file in Directory.GetFiles(workflowFolder))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception) { }
            }

            File.WriteAllBytes(workflowPackagePath, data);
        }

        private static void CopyFilesRecursively(string sourcePath, string targetPath)
        {
            // Every directory is created before any file is copied, so that each File.Copy target
            // already has its parent folder.
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                // The path is mapped by text replacement, so "X\Dependencies\sub" becomes "T\sub"
                // when sourcePath is "X\Dependencies" and targetPath is "T". Every occurrence of
                // sourcePath in the string is replaced.
                Directory.CreateDirectory(dirPath.Replace(sourcePath, targetPath));
            }

            foreach (string newPath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
            {
                // Overwrite is true, so a file that is already in the target is replaced instead
                // of causing an exception.
                File.Copy(newPath, newPath.Replace(sourcePath, targetPath), true);
            }
        }
    }
}
