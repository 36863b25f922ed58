using Jalvivex.Workflows.Contracts.Dto;
using Jalvivex.Workflows.Extensions.Services;
using Jalvivex.Workflows.Fluent;
using Microsoft.Extensions.Logging.Abstractions;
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

    [Fact]
    public async Task AnAssemblyNamedByTheWorkflowResolvesFromTheHintPaths()
    {
        var folder = Directory.CreateTempSubdirectory("hints-").FullName;
        await new NugetPackageServiceAdvanced(NullLoggerFactory.Instance, folder).GetNugetPackageAsync("Humanizer.Core", "2.14.1");
        using var loader = new DotNetAssemblyLoaderProxyService();
        loader.AddHintPath(folder);
        loader.UpdateCache();

        var assembly = await loader.LoadAssemblyAsync("Humanizer");

        Assert.StartsWith(folder, assembly.Location);
    }

    [Fact]
    public async Task UnknownPackagesAndMissingAssemblyFilesFail()
    {
        var service = new NugetPackageServiceAdvanced(NullLoggerFactory.Instance, Directory.CreateTempSubdirectory("packages-").FullName);
        using var loader = new DotNetAssemblyLoaderProxyService();

        await Assert.ThrowsAnyAsync<Exception>(() => service.GetNugetPackageAsync("No.Such.Package.For.This.Test", "1.0.0"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => loader.LoadAssemblyFileAsync(Path.Combine(Path.GetTempPath(), "missing-assembly.dll")));
    }

    [Fact]
    public async Task ReadsPackagesAndOutputPathOfAProject()
    {
        var root = Directory.CreateTempSubdirectory("project-").FullName;
        File.WriteAllText(Path.Combine(root, "Directory.Packages.props"),
            "<Project><ItemGroup><PackageVersion Include=\"Serilog\" Version=\"4.4.2\" /></ItemGroup></Project>");
        var project = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "MyFlows")).FullName, "MyFlows.csproj");
        File.WriteAllText(project, "<Project Sdk=\"Microsoft.NET.Sdk\"><ItemGroup><PackageReference Include=\"Cronos\" Version=\"0.11.1\" />" +
            "<PackageReference Include=\"Serilog\" /></ItemGroup></Project>");

        var info = await new VisualStudioProjectService().ReadAsync(project);

        Assert.Equal("MyFlows", info.Name);
        Assert.Equal(Path.Combine(root, "MyFlows", "bin"), info.OutputPath);
        Assert.Equal(["Cronos 0.11.1", "Serilog 4.4.2"], info.Packages.Select(p => $"{p.Name} {p.Version}"));
        await Assert.ThrowsAnyAsync<System.Xml.XmlException>(() => new VisualStudioProjectService().ReadAsync("<Project"u8.ToArray(), root));
    }

    [Fact]
    public async Task FluentLoopSwitchAndTheStepsAfterThemRunInOrder()
    {
        var output = Path.Combine(Directory.CreateTempSubdirectory("fluent-").FullName, "grade.txt");

        await FluentWorkflow.Create("Fluent")
            .TriggerOnce()
            .Set("counter", "0").UseGlobalScopeForOutput()
            .Loop("counter < 3", body => body.Set("counter", "counter + 1").UseGlobalScopeForInput().UseGlobalScopeForOutput())
            .Then
            .Switch(sw => sw
                .Case("counter > 5", b => b.Set("grade", "\"high\"").UseGlobalScopeForOutput())
                .Default(b => b.Set("grade", "\"low\"").UseGlobalScopeForOutput()))
            .Then
            .Set("data", "System.Text.Encoding.UTF8.GetBytes(_global_grade + \" \" + _global_counter)")
            .Then
            .WriteFile(output, "data")
            .Commit()
            .ExecuteAsync().WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal("low 3", File.ReadAllText(output));
    }
}
