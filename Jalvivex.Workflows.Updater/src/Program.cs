/*
 * Applies a downloaded zip update to an install directory from a separate process. It parses the
 * command line, waits for the app's process to exit, extracts the package into a fresh staging
 * folder, and copies each file over its target after moving the old file aside as a backup. If
 * every file applies, the backups are deleted. If a copy fails, the files already applied are
 * restored from their backups and the error goes back to Main, which still tries to relaunch the
 * app. Progress is appended to a log file, and logging is never allowed to throw.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace Jalvivex.Workflows.Updater;

internal static class Program
{
    /// <summary>
    /// Added to the full target path so each backup sits beside its original, for example app.dll
    /// becomes app.dll.aura-bak; CleanupBackups and RollBack rebuild the same name from the
    /// relative path.
    /// </summary>
    private const string BackupSuffix = ".aura-bak";

    private static int Main(string[] args)
    {
        // Parse returns null for an unknown flag, a flag missing its value, an unparsable pid or a
        // missing required path; exit code 2 keeps these apart from a failed update, which returns
        // 1.
        UpdateOptions? options = UpdateOptions.Parse(args);
        if (options is null)
        {
            Console.Error.WriteLine("Usage: Jalvivex.Workflows.Updater --pid <id> --zip <path> --install-dir <path> --exe <path> --marker <path> --cache-dir <path> [--log <path>] [--no-relaunch]");
            return 2;
        }

        // Until this is set, s_logPath is empty and Log writes nothing, so no earlier line is
        // logged.
        s_logPath = options.LogPath;
        Log(
            "Updater started. pid={0} zip={1} installDir={2} exe={3}",
            options.WaitForPid,
            options.ZipPath,
            options.InstallDir,
            options.ExePath);

        try
        {
            Run(options);
            return 0;
        }
        catch (Exception exception)
        {
            Log("FATAL: {0}", exception);

            // Best-effort relaunch so a failed update never leaves the user without
            // a running app.
            if (!options.NoRelaunch)
            {
                TryRelaunch(options.ExePath);
            }

            return 1;
        }
    }

    /// <summary>
    /// The steps must run in order: wait, extract, apply, clean up, relaunch. An apply failure
    /// leaves through the finally block to Main, so the relaunch after a failure happens there
    /// rather than here.
    /// </summary>
    private static void Run(UpdateOptions options)
    {
        // 1. Wait for the main application process to fully exit so none of its
        //    files are locked when we overwrite them.
        WaitForProcessExit(options.WaitForPid, TimeSpan.FromSeconds(30));
        Thread.Sleep(500); // Small grace period after the process handle closes.

        // 2. Extract the downloaded package into an isolated staging directory.
        string stagingDir = Path.Combine(options.CacheDir, $"staging-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stagingDir);

        try
        {
            Log("Extracting {0} to staging {1}.", options.ZipPath, stagingDir);
            ZipFile.ExtractToDirectory(options.ZipPath, stagingDir, overwriteFiles: true);

            // Only files are listed, so empty directories in the zip are not reproduced;
            // ApplyFileWithBackup creates each file's parent directories.
            string[] stagedFiles = Directory.GetFiles(stagingDir, "*", SearchOption.AllDirectories);
            Log("Staging extract produced {0} file(s). Applying to {1}.", stagedFiles.Length, options.InstallDir);

            // Holds only files whose copy finished; a file that fails midway is restored inside
            // ApplyFileWithBackup, so RollBack never handles it a second time.
            var applied = new List<string>();
            try
            {
                foreach (string stagedFile in stagedFiles)
                {
                    string relativePath = Path.GetRelativePath(stagingDir, stagedFile);

                    // Never replace the updater while it is running.
                    if (relativePath.StartsWith($"Updater{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                    {
                        Log("Skipping self (updater payload): {0}", relativePath);
                        continue;
                    }

                    string targetPath = Path.Combine(options.InstallDir, relativePath);
                    ApplyFileWithBackup(stagedFile, targetPath);
                    applied.Add(relativePath);
                }

                Log("All {0} file(s) applied successfully.", applied.Count);

                // 3. Success: discard the rollback backups.
                CleanupBackups(options.InstallDir, applied);
            }
            catch (Exception exception)
            {
                Log("Apply failed after {0} file(s): {1}. Rolling back.", applied.Count, exception);
                RollBack(options.InstallDir, applied);
                // RollBack catches and logs each file's errors itself, so this rethrows the
                // original apply exception.
                throw;
            }
        }
        finally
        {
            // Each Try helper logs and swallows its own error, so one failed deletion neither
            // stops the others nor replaces the exception in flight.
            TryDeleteDirectory(stagingDir);
            TryDeleteFile(options.MarkerPath);
            TryDeleteDirectory(options.CacheDir);
        }

        // 4. Re-launch the updated app.
        if (!options.NoRelaunch)
        {
            TryRelaunch(options.ExePath);
        }
    }

    private static void WaitForProcessExit(int pid, TimeSpan timeout)
    {
        // A pid of zero or less skips waiting; this is the value when --pid was not given.
        if (pid <= 0)
        {
            return;
        }

        // Polls every 200 ms, so the 30 second timeout allows roughly 150 checks before giving up
        // and continuing anyway.
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using Process process = Process.GetProcessById(pid);
                if (process.HasExited)
                {
                    return;
                }
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process with that id is running.
                return; // Process already gone.
            }

            Thread.Sleep(200);
        }

        Log("Timed out waiting for pid {0} to exit; proceeding anyway.", pid);
    }

    private static void ApplyFileWithBackup(string stagedSourcePath, string targetPath)
    {
        // Creates missing parent folders so files in new subdirectories of the package can be
        // placed.
        string? directory = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string backupPath = targetPath + BackupSuffix;

        // Move the existing file aside so we can roll back if the copy fails.
        WithRetry(
            $"backup {targetPath}",
            () =>
            {
                // A leftover backup from an earlier run is removed first, because File.Move
                // without overwrite throws when the destination exists.
                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }

                // A file new to the install has no original, so no backup is made; rollback then
                // deletes the target instead.
                if (File.Exists(targetPath))
                {
                    File.Move(targetPath, backupPath);
                }
            });

        try
        {
            // Overwrite covers a retry after an earlier attempt left a partial target file behind.
            WithRetry($"install {targetPath}", () => File.Copy(stagedSourcePath, targetPath, overwrite: true));
        }
        catch
        {
            // Put the original back, since this file is not yet in the applied list.
            if (File.Exists(backupPath))
            {
                WithRetry($"restore {targetPath}", () => File.Move(backupPath, targetPath, overwrite: true));
            }

            throw;
        }
    }

    private static void WithRetry(string what, Action action, int attempts = 6, int delayMs = 300)
    {
        // With the defaults, up to six tries with five waits of 300 ms, about 1.5 seconds. Other
        // exception types escape at once.
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (IOException exception) when (attempt < attempts)
            {
                Log("Retry {0}/{1} for {2}: {3}", attempt, attempts, what, exception.Message);
                Thread.Sleep(delayMs);
            }
            catch (UnauthorizedAccessException exception) when (attempt < attempts)
            {
                Log("Retry {0}/{1} for {2}: {3}", attempt, attempts, what, exception.Message);
                Thread.Sleep(delayMs);
            }
        }

        action();
    }

    /// <summary>
    /// Only applied files had backups made for them; skipped updater files are not touched.
    /// </summary>
    private static void CleanupBackups(string installDir, IReadOnlyList<string> relativePaths)
    {
        foreach (string relativePath in relativePaths)
        {
            TryDeleteFile(Path.Combine(installDir, relativePath) + BackupSuffix);
        }
    }

    private static void RollBack(string installDir, IReadOnlyList<string> relativePaths)
    {
        // Each file is restored in its own try, so one failure is logged and the remaining files
        // are still restored.
        foreach (string relativePath in relativePaths)
        {
            string targetPath = Path.Combine(installDir, relativePath);
            string backupPath = targetPath + BackupSuffix;

            try
            {
                if (File.Exists(backupPath))
                {
                    WithRetry(
                        $"rollback {targetPath}",
                        () =>
                        {
                            if (File.Exists(targetPath))
                            {
                                File.Delete(targetPath);
                            }

                            File.Move(backupPath, targetPath);
                        });
                }
                else
                {
                    // No backup means the file did not exist before the update, so deleting it
                    // restores the earlier state.
                    TryDeleteFile(targetPath);
                }
            }
            catch (Exception exception)
            {
                Log("Rollback FAILED for {0}: {1}", relativePath, exception);
            }
        }
    }

    private static void TryRelaunch(string exePath)
    {
        try
        {
            if (!File.Exists(exePath))
            {
                Log("Relaunch skipped: {0} does not exist.", exePath);
                return;
            }

            // Starts the app through the shell with its own folder as the working directory,
            // falling back to the current directory when the path has no directory part.
            Process.Start(new ProcessStartInfo(exePath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory,
            });

            Log("Relaunched {0}.", exePath);
        }
        catch (Exception exception)
        {
            Log("Relaunch FAILED: {0}", exception);
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            Log("Could not delete file {0}: {1}", path, exception.Message);
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception exception)
        {
            Log("Could not delete directory {0}: {1}", path, exception.Message);
        }
    }

    private static void Log(string format, params object[] args)
    {
        // The O format gives an ISO 8601 round-trip timestamp with the local offset.
        string line = $"{DateTimeOffset.Now:O} {string.Format(format, args)}";

        try
        {
            // An empty log path turns file logging off.
            if (!string.IsNullOrEmpty(s_logPath))
            {
                string? directory = Path.GetDirectoryName(s_logPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.AppendAllText(s_logPath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Logging must never throw.
        }
    }

    /// <summary>
    /// Shared by every Log call and assigned once in Main from the parsed options.
    /// </summary>
    private static string s_logPath = string.Empty;
}

/// <summary>
/// Properties stay empty, zero or false until Parse sets them from matching flags.
/// </summary>
internal sealed class UpdateOptions
{
    public string ZipPath { get; private set; } = string.Empty;

    public string InstallDir { get; private set; } = string.Empty;

    public string ExePath { get; private set; } = string.Empty;

    public string MarkerPath { get; private set; } = string.Empty;

    public string CacheDir { get; private set; } = string.Empty;

    public string LogPath { get; private set; } = string.Empty;

    public int WaitForPid { get; private set; }

    public bool NoRelaunch { get; private set; }

    public static UpdateOptions? Parse(string[] args)
    {
        var options = new UpdateOptions();

        for (int i = 0; i < args.Length; i++)
        {
            try
            {
                // Flags match exactly and case-sensitively; a bare value or an unknown token
                // rejects the whole command line, and a repeated flag keeps its last value.
                switch (args[i])
                {
                    case "--pid":
                        // A value that is not an integer, such as abc, throws and the catch below
                        // turns it into null.
                        options.WaitForPid = int.Parse(Next());
                        break;
                    case "--zip":
                        options.ZipPath = Next();
                        break;
                    case "--install-dir":
                        options.InstallDir = Next();
                        break;
                    case "--exe":
                        options.ExePath = Next();
                        break;
                    case "--marker":
                        options.MarkerPath = Next();
                        break;
                    case "--cache-dir":
                        options.CacheDir = Next();
                        break;
                    case "--log":
                        options.LogPath = Next();
                        break;
                    case "--no-relaunch":
                        options.NoRelaunch = true;
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception)
            {
                return null;
            }

            // Advances the shared index past the value so the value is not read as a flag; for
            // args of just --zip, 0 + 1 >= 1 throws and Parse returns null.
            string Next()
            {
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException($"Missing value for {args[i]}.");
                }

                return args[++i];
            }
        }

        // The pid and log path are optional here; every other path must be present and not
        // whitespace.
        if (string.IsNullOrWhiteSpace(options.ZipPath)
            || string.IsNullOrWhiteSpace(options.InstallDir)
            || string.IsNullOrWhiteSpace(options.ExePath)
            || string.IsNullOrWhiteSpace(options.MarkerPath)
            || string.IsNullOrWhiteSpace(options.CacheDir))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(options.LogPath))
        {
            options.LogPath = Path.Combine(options.CacheDir, "update.log");
        }

        return options;
    }
}
