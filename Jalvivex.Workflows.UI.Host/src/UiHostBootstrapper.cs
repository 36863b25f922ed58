using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Contracts.Hosting;
using Jalvivex.Workflows.Extensions.Services;
using Jalvivex.Workflows.UI.Core.Contracts.Services;
using Jalvivex.Workflows.UI.Core.Services;
using Jalvivex.Workflows.UI.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Jalvivex.Workflows.UI.Host;

/// <summary>
/// Registers the editor's window, view models and services. The host builder finds it in the entry
/// assembly and runs it before the host is built.
/// </summary>
public sealed class UiHostBootstrapper : IHostBootstrapper
{
    public void Bootstrap(IHostApplicationBuilder builder)
    {
        var services = builder.Services;
        // The program reads its settings (command line, appsettings) through the configuration manager.
        services.AddSingleton(builder.Configuration);
        services.AddSingleton<IAssemblyLoaderService, DotNetAssemblyLoaderProxyService>();
        services.AddSingleton<IGeneralSettingsService, GeneralSettingsService>();
        services.AddSingleton<IProjectContainerService, ProjectContainerService>();
        services.AddSingleton<PublishTargetService>();
        services.AddSingleton<EditorViewModel>();
        services.AddSingleton<ProjectExplorerViewModel>();
        services.AddSingleton<PublishViewModel>();
        services.AddSingleton<WorkflowHostViewModel>();
        services.AddSingleton<PrefabManagerViewModel>();
        services.AddSingleton<AiAssistantViewModel>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
    }

    public void PostBuild(IHost host)
    {
    }
}
