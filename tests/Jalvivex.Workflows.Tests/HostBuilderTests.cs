using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Hosting;
using Jalvivex.Workflows.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Jalvivex.Workflows.Tests;

/// <summary>Registers a marker service; found by the host builder's assembly scan.</summary>
public sealed class MarkerBootstrapper : IHostBootstrapper
{
    public sealed class Marker { public bool PostBuildCalled; }

    public void Bootstrap(IHostApplicationBuilder builder) => builder.Services.AddSingleton<Marker>();

    public void PostBuild(IHost host) => host.Services.GetRequiredService<Marker>().PostBuildCalled = true;
}

/// <summary>Found by the scan and created from the built host's services.</summary>
public sealed class MarkerInterceptor(MarkerBootstrapper.Marker marker) : IWorkflowStartStopInterceptor
{
    public MarkerBootstrapper.Marker Marker { get; } = marker;

    public Task<IWorkflowDataContext> StartAsync(IWorkflow workflow, IWorkflowDataContext context, ILogger logger = null) => Task.FromResult(context);

    public Task StopAsync(IWorkflow workflow, ILogger logger = null) => Task.CompletedTask;
}

public class HostBuilderTests
{
    [Fact]
    public void BuildsTheHostFromTheBootstrappersAndInterceptorsFoundByScan()
    {
        var builder = new ManagedHostBuilder([]);
        builder.PrepareServices(s => s.AddSingleton("prepared"));

        using var host = builder.Build([AppContext.BaseDirectory], "Jalvivex.Workflows.Tests.dll");

        var marker = host.Services.GetRequiredService<MarkerBootstrapper.Marker>();
        Assert.True(marker.PostBuildCalled);
        Assert.Equal("prepared", host.Services.GetRequiredService<string>());
        Assert.Same(marker, Assert.IsType<MarkerInterceptor>(Assert.Single(builder.Interceptors)).Marker);
    }
}
