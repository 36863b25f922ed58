using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace Jalvivex.Workflows.Tests;

public class UpdaterTests
{
    private static int RunUpdater(params string[] args) =>
        (int)Assembly.Load("Jalvivex.Workflows.Updater").EntryPoint!.Invoke(null, [args])!;

    [Fact]
    public void AppliesZipToInstallDirAndCleansUp()
    {
        var root = Directory.CreateTempSubdirectory("updater-").FullName;
        var install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
        File.WriteAllText(Path.Combine(install, "app.txt"), "old");
        File.WriteAllText(Path.Combine(install, "keep.txt"), "kept");
        var zip = Path.Combine(root, "update.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("app.txt").Open())) writer.Write("new");
            using (var writer = new StreamWriter(archive.CreateEntry("sub/added.txt").Open())) writer.Write("added");
        }
        var marker = Path.Combine(root, "update.marker");
        File.WriteAllText(marker, "pending");
        var cache = Path.Combine(root, "cache");
        var log = Path.Combine(root, "update.log");

        var code = RunUpdater("--zip", zip, "--install-dir", install, "--exe", Path.Combine(install, "app.exe"),
            "--marker", marker, "--cache-dir", cache, "--log", log, "--no-relaunch");

        Assert.Equal(0, code);
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "app.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(install, "sub", "added.txt")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(install, "keep.txt")));
        Assert.Empty(Directory.GetFiles(install, "*.aura-bak", SearchOption.AllDirectories));
        Assert.False(File.Exists(marker));
        Assert.False(Directory.Exists(cache));
        Assert.Contains("applied successfully", File.ReadAllText(log));
    }

    [Fact]
    public void MissingRequiredArgumentIsUsageError()
    {
        Assert.Equal(2, RunUpdater("--zip", "x.zip", "--no-relaunch"));
    }

    [Fact]
    public void AFailedApplyRestoresTheReplacedFilesFromTheirBackups()
    {
        var root = Directory.CreateTempSubdirectory("updater-").FullName;
        var install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
        File.WriteAllText(Path.Combine(install, "app.txt"), "old");
        // A folder where the package has a file: copying onto it fails after the top-level file was applied.
        Directory.CreateDirectory(Path.Combine(install, "z", "blocked"));
        var zip = Path.Combine(root, "update.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("app.txt").Open())) writer.Write("new");
            using (var writer = new StreamWriter(archive.CreateEntry("z/blocked").Open())) writer.Write("file");
        }
        var log = Path.Combine(root, "update.log");

        var code = RunUpdater("--zip", zip, "--install-dir", install, "--exe", Path.Combine(install, "app.exe"),
            "--marker", Path.Combine(root, "marker"), "--cache-dir", Path.Combine(root, "cache"), "--log", log, "--no-relaunch");

        Assert.Equal(1, code);
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "app.txt")));
        Assert.Empty(Directory.GetFiles(install, "*.aura-bak", SearchOption.AllDirectories));
        Assert.Contains("Rolling back", File.ReadAllText(log));
    }

    [Fact]
    public void AMissingZipFailsAndStillClearsTheMarker()
    {
        var root = Directory.CreateTempSubdirectory("updater-").FullName;
        var marker = Path.Combine(root, "update.marker");
        File.WriteAllText(marker, "pending");

        var code = RunUpdater("--zip", Path.Combine(root, "missing.zip"), "--install-dir", root, "--exe", Path.Combine(root, "app.exe"),
            "--marker", marker, "--cache-dir", Path.Combine(root, "cache"), "--log", Path.Combine(root, "update.log"), "--no-relaunch");

        Assert.Equal(1, code);
        Assert.False(File.Exists(marker));
        Assert.Contains("FATAL", File.ReadAllText(Path.Combine(root, "update.log")));
    }
}
