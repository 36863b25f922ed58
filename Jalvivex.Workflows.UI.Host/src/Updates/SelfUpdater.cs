using System.Diagnostics;
using System.IO;

namespace Jalvivex.Workflows.UI.Host.Updates;

/// <summary>
/// Applies a previously downloaded update. The running executable cannot replace its own files while
/// it is open, so the actual file replacement happens in a separate standalone updater executable that
/// receives this process id, the archive, the install directory and the executable to relaunch.
/// </summary>
public static class SelfUpdater
{
    /// <summary>Applies a pending update, if a verified archive is waiting. Called at startup, before the
    /// main window is shown.</summary>
    /// <returns><c>true</c> when the application should shut down because an update was handed off.</returns>
    public static bool ApplyPendingUpdateIfAny()
    {
        // Load already swallows its own errors. This catch only guards against exceptions escaping
        // it.
        PendingUpdate? pending;

        try
        {
            pending = PendingUpdateStore.Load();
        }
        catch (Exception ex)
        {
            LogFailure("Failed to read pending-update marker.", ex);
            return false;
        }

        if (pending is null)
        {
            return false;
        }

        // A marker pointing at a missing archive is cleared, so a deleted download does not retry
        // on every start.
        if (File.Exists(pending.ZipPath) is false)
        {
            PendingUpdateStore.Clear();
            return false;
        }

        try
        {
            LaunchUpdater(pending);
            return true;
        }
        catch (Exception ex)
        {
            LogFailure($"Failed to launch updater helper for version {pending.Version}.", ex);
            // The marker is cleared after a failed launch, so a broken updater does not block
            // every startup. The update must then be downloaded again.
            PendingUpdateStore.Clear();
            return false;
        }
    }

    private static void LaunchUpdater(PendingUpdate pending)
    {
        // Trailing separators are trimmed, so the updater receives a plain directory path. A
        // trailing backslash before a closing quote could otherwise break command-line parsing.
        string installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string selfExe = Environment.ProcessPath ?? Path.Combine(installDir, "Jalvivex.Workflows.UI.Host.exe");

        // The archive's folder is passed as the cache directory. The temp path is used only if
        // GetDirectoryName returns null.
        string cacheDir = Path.GetDirectoryName(pending.ZipPath) ?? Path.GetTempPath();

        // The updater lives in its own folder; without it the install directory is left untouched.
        string helperExe = Path.Combine(installDir, "Updater", "Jalvivex.Workflows.Updater.exe");
        if (File.Exists(helperExe) is false)
        {
            throw new FileNotFoundException(
                "Standalone updater executable not found; refusing to touch the install directory.",
                helperExe);
        }

        ProcessStartInfo psi = new()
        {
            FileName = helperExe,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(helperExe) ?? installDir
        };

        // ArgumentList quotes each value separately, so paths with spaces stay intact.
        psi.ArgumentList.Add("--pid");
        psi.ArgumentList.Add(Environment.ProcessId.ToString());
        psi.ArgumentList.Add("--zip");
        psi.ArgumentList.Add(pending.ZipPath);
        psi.ArgumentList.Add("--install-dir");
        psi.ArgumentList.Add(installDir);
        psi.ArgumentList.Add("--exe");
        psi.ArgumentList.Add(selfExe);
        psi.ArgumentList.Add("--marker");
        psi.ArgumentList.Add(PendingUpdateStore.FilePath);
        psi.ArgumentList.Add("--cache-dir");
        psi.ArgumentList.Add(cacheDir);
        psi.ArgumentList.Add("--log");
        psi.ArgumentList.Add(Path.Combine(PendingUpdateStore.DataDirectory, "update.log"));

        // The updater is not awaited. The caller must exit after true is returned so the updater
        // can replace the files of this process.
        Process.Start(psi);
    }

    private static void LogFailure(string message, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(PendingUpdateStore.DataDirectory);
            File.AppendAllText(
                Path.Combine(PendingUpdateStore.DataDirectory, "update.log"),
                $"{DateTimeOffset.Now:O} {message} {ex}{Environment.NewLine}");
        }
        catch
        {
            // logging must never break the update path
        }
    }
}
