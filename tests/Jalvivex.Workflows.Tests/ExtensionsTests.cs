using Jalvivex.Workflows.Contracts.Dto;
using Jalvivex.Workflows.Extensions.Services;
using Xunit;

namespace Jalvivex.Workflows.Tests;

public class ExtensionsTests
{
    [Fact]
    public void LoadingAContainerRestoresItsPackagesFromTheConfiguredFeed()
    {
        var folder = Directory.CreateTempSubdirectory("packages-").FullName;
        byte[] data;
        using (var managed = new ManagedWorkflow())
        {
            managed.CreateNew("Packages").Packages.Add(new ManagedWorkflowPackageInformation { Name = "Cronos", Version = "0.11.1" });
            data = managed.Save();
        }

        using var loaded = new ManagedWorkflow();
        loaded.Load(data, restoreNugetPackages: true, folder);

        Assert.NotEmpty(Directory.GetFiles(folder, "Cronos.dll", SearchOption.AllDirectories));
        Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "Cronos");
        Assert.Equal("Packages", loaded.Name);
    }
}
