/*
 * Copies the files that match a pattern from one directory into another, optionally walking the
 * subdirectories too. DoAsync resolves the source path, target path and pattern through Resolve,
 * then calls DirectoryCopy, which recurses with the same pattern and overwrite flag. Success or
 * failure is reported only through a bool output: any exception is logged and turns into false.
 * DoAsync itself returns true in either case.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions", "FileSystem I/O", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Folder.png", ContentProperty = nameof(SourcePath), AdditionalContentProperty = nameof(TargetPath))]
    [WorkflowTaskOutputDefinition(typeof(bool), Description = "Emits a bool that indicates if the file(s) were copied or not.", IsDefault = true)]
    [WorkflowTaskOutputDefinition(typeof(Exception), Description = "Emits an Exception-object in case something went wrong.")]
    [Description("Copies files from one location to another.")]
    public sealed class FileCopyTask : WorkflowTaskBase
    {
        #region Fields

        private bool _overwrite;
        private string _pattern;
        private bool _recursively;
        private string _sourcePath;
        private string _targetPath;

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets or sets the source path.
        /// </summary>
        /// <value>
        ///     The source path.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Source Path")]
        [Description("The source path to copy files from")]
        public string SourcePath
        {
            get => _sourcePath;
            set => SetField(ref _sourcePath, value);
        }

        /// <summary>
        ///     Gets or sets the target path.
        /// </summary>
        /// <value>
        ///     The target path.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Target Path")]
        [Description("The target path to copy files to")]
        public string TargetPath
        {
            get => _targetPath;
            set => SetField(ref _targetPath, value);
        }

        /// <summary>
        ///     Gets or sets the pattern.
        /// </summary>
        /// <value>
        ///     The pattern.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Pattern")]
        [Description("The pattern to match files to copy")]
        public string Pattern
        {
            get => _pattern;
            set => SetField(ref _pattern, value);
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this <see cref="FileCopyTask" /> is recursively.
        /// </summary>
        /// <value>
        ///     <c>true</c> if recursively; otherwise, <c>false</c>.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Recursively")]
        [Description("Recursively copy files.")]
        public bool Recursively
        {
            get => _recursively;
            set => SetField(ref _recursively, value);
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [overwrite existing files].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [overwrite existing files]; otherwise, <c>false</c>.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Overwrite")]
        [Description("Overwrite files if they already exist.")]
        public bool Overwrite
        {
            get => _overwrite;
            set => SetField(ref _overwrite, value);
        }

        #endregion

        public FileCopyTask()
        {
            Name = "File Copy Task";
        }

        /// <inheritdoc />
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Values are passed through Resolve at run time, not used as raw property text.
            var resolvedSourcePath = Resolve<string>(SourcePath);
            var resolvedTargetPath = Resolve<string>(TargetPath);
            var resolvedPattern = Resolve<string>(Pattern);

            Logger.LogDebug("Copying files {Pattern} from {SourcePath} to {TargetPath} Recursion: {Recursively} ...", resolvedPattern, resolvedSourcePath, resolvedTargetPath, Recursively);

            try
            {
                // Recursively and Overwrite are passed explicitly, so the defaults in
                // DirectoryCopy's signature do not apply here; a null pattern reaches
                // DirectoryInfo.GetFiles, which throws ArgumentNullException and ends as a false
                // output.
                DirectoryCopy(resolvedSourcePath, resolvedTargetPath, Recursively, resolvedPattern, Overwrite);
                Logger.LogDebug("Copying files {Pattern} from {SourcePath} to {TargetPath} Recursion: {Recursively} ... DONE", resolvedPattern, resolvedSourcePath, resolvedTargetPath, Recursively);
                SetOutput(context, true);
            }
            catch (Exception ex)
            {
                // Files copied before the failure stay in the target, because no step removes
                // them.
                Logger.LogError(ex, "ERROR - Copying files {Pattern} from {SourcePath} to {TargetPath} Recursion: {Recursively} ...", resolvedPattern, resolvedSourcePath, resolvedTargetPath, Recursively);
                SetOutput(context, false);
            }

            // Always true, because the outcome of the copy lives in the bool output.
            return Task.FromResult(true);
        }

        private void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs = false,
            string pattern = "*.*", bool overwrite = false)
        {
            var dir = new DirectoryInfo(sourceDirName);
            // A missing source throws, which DoAsync turns into a false output.
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: " + sourceDirName);
            }

            // Subdirectories are listed before the target is created, so a target nested inside
            // the source that this call creates is not itself picked up and copied into itself.
            var subDirsInfo = dir.GetDirectories();

            if (!Directory.Exists(destDirName))
            {
                // CreateDirectory also creates missing parent folders, and target folders are
                // created even when no file matches the pattern.
                Directory.CreateDirectory(destDirName);
            }

            // The pattern matches only files directly in this directory; for example "*.txt"
            // copies a.txt but not b.log.
            var files = dir.GetFiles(pattern);
            foreach (var file in files)
            {
                var tempPath = Path.Combine(destDirName, file.Name);
                // With overwrite false, a file already at tempPath makes CopyTo throw IOException,
                // which ends the whole copy at that file.
                file.CopyTo(tempPath, overwrite);
                Logger.LogDebug("File {FileName} copied to {TempPath} ...", file.Name, tempPath);
            }

            if (!copySubDirs)
            {
                return;
            }

            // Each subdirectory is copied into a folder of the same name under the target, so
            // source\a\x.txt lands at target\a\x.txt, with the same pattern applied at every
            // level.
            foreach (var subdir in subDirsInfo)
            {
                var tempPath = Path.Combine(destDirName, subdir.Name);
                DirectoryCopy(subdir.FullName, tempPath, copySubDirs, pattern, overwrite);
            }
        }

        /// <inheritdoc />
        protected override async Task<bool> DoSetupAsync()
        {
            // No setup is needed because all paths are resolved on each run.
            return true;
        }

        /// <inheritdoc />
        protected override async Task<bool> DoTearDownAsync()
        {
            return true;
        }
    }
}
