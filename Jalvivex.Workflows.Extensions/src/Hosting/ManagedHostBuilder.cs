/*
 * Builds a generic host and finds plug-in types by reflection: concrete `IHostBootstrapper` and
 * `IWorkflowStartStopInterceptor` implementations in the entry assembly and in assemblies loaded
 * from scan directories. `PrepareConfiguration` and `PrepareServices` act on the wrapped builder
 * before `Build`. `Build` creates each bootstrapper with a parameterless constructor and calls
 * `Bootstrap`, then runs the optional pre-build action and builds the host. After that it calls
 * `PostBuild` on every bootstrapper and creates interceptors from the built service provider into
 * `Interceptors`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Contracts.Hosting;
using Jalvivex.Workflows.Extensions.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jalvivex.Workflows.Extensions.Hosting;

public class ManagedHostBuilder : IManagedHostBuilder
{
    /// <summary>
    /// Set only in the constructor from `CreateApplicationBuilder`, which is why the cast to
    /// `HostApplicationBuilder` in `Build` holds.
    /// </summary>
    private readonly IHostApplicationBuilder _builder;

    /// <summary>
    /// Filled by `Build` with instances made from the built host's services; empty until `Build`
    /// runs and cleared at the start of each call.
    /// </summary>
    public IList<IWorkflowStartStopInterceptor> Interceptors { get; } = new List<IWorkflowStartStopInterceptor>();

    public ManagedHostBuilder(string[]? commandlineArgs = null)
    {
        // With no arguments given, the process command line is used, whose first element is the
        // program path.
        _builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(commandlineArgs ??
                                                               Environment.GetCommandLineArgs());
    }

    public void PrepareConfiguration(Action<IConfigurationManager> action)
    {
        action.Invoke(_builder.Configuration);
    }

    public void PrepareServices(Action<IServiceCollection> action)
    {
        action.Invoke(_builder.Services);
    }

    public IHost Build(string[]? assemblyScanPaths = null, string? pattern = null,
        Action<IHostApplicationBuilder>? preBuildAction = null)
    {
        // Resets the list so a repeated `Build` does not keep interceptors from an earlier call.
        Interceptors.Clear();

        var bootstrappers = new ConcurrentBag<Type>();
        var early = new ConcurrentBag<Type>();
        var late = new ConcurrentBag<Type>();

        // Entry-assembly items are already loaded; the ALC-based loader wouldn’t see them
        var entryAssembly = Assembly.GetEntryAssembly();
        AddRange(early, GetImplementationOf<IHostBootstrapper>(entryAssembly));
        AddRange(bootstrappers, GetImplementationOf<IWorkflowStartStopInterceptor>(entryAssembly));

        // Enable private-package discovery rooted at the app base
        var nugetRoot = Path.Combine(AppContext.BaseDirectory, ".packages");
        // The loader is disposed when `Build` returns, after every scanned type has been
        // instantiated.
        using var assemblyLoader = new DotNetAssemblyLoaderProxyService(new NullLoggerFactory());

        // Register hint so assemblies under .packages/** are found by IAssemblyLoaderService
        assemblyLoader.AddHintPath(nugetRoot);

        // Collect the types across all assemblies in scan paths
        var unboundInterceptors = new ConcurrentBag<Type>();


        // Load user/extension assemblies from provided paths (if any)
        if (assemblyScanPaths is not null)
        {
            foreach (var scanPath in assemblyScanPaths)
            {
                // Blank entries are skipped rather than passed to `Directory.GetFiles`.
                if (string.IsNullOrWhiteSpace(scanPath))
                {
                    continue;
                }

                LoadAssemblies(pattern, scanPath, assemblyLoader, late, unboundInterceptors);
            }

            Console.WriteLine("Loading completed.");
        }

        // Instantiate and allow each bootstrapper to register stuff
        var seenBootstrappers = new List<IHostBootstrapper>();

        foreach (var type in early)
        {
            // Needs a public parameterless constructor, unlike interceptors, which get constructor
            // injection from the built host.
            var instance = Activator.CreateInstance(type) as IHostBootstrapper;
            instance?.Bootstrap(_builder);
            seenBootstrappers.Add(instance!);
        }

        foreach (var type in late)
        {
            var instance = Activator.CreateInstance(type) as IHostBootstrapper;
            instance?.Bootstrap(_builder);
            seenBootstrappers.Add(instance!);
        }

        // Runs after all `Bootstrap` calls, so it sees and can override what the bootstrappers
        // registered.
        if (preBuildAction is not null)
        {
            preBuildAction.Invoke(_builder);
        }

        // Build
        var host = ((HostApplicationBuilder)_builder).Build();

        // Let each bootstrapper do post-build wiring
        foreach (var bootstrapper in seenBootstrappers)
        {
            bootstrapper.PostBuild(host);
        }

        // Instantiate interceptors: first from the entry assembly, then from the rest
        var interceptors = new List<Type>();
        foreach (var type in bootstrappers)
        {
            interceptors.Add(type);
        }

        foreach (var type in unboundInterceptors)
        {
            interceptors.Add(type);
        }

        // `ActivatorUtilities` resolves constructor parameters from `host.Services`, so
        // interceptors can depend on anything registered before the build.
        foreach (var type in interceptors)
        {
            var interceptor =
                (IWorkflowStartStopInterceptor)ActivatorUtilities.CreateInstance(host.Services, type);
            Interceptors.Add(interceptor);
        }

        return host;
    }

    public void AccessPostBootstrapBuilder(Action<IHostApplicationBuilder> action)
    {
        action.Invoke(_builder);
    }

    private void LoadAssemblies(string? pattern, string path, IAssemblyLoaderService assemblyLoader,
        ConcurrentBag<Type> bootStrappers, ConcurrentBag<Type> interceptors)
    {
        // Searches the directory and all its subdirectories; every matching file is tried as an
        // assembly.
        foreach (var filePath in Directory.GetFiles(path, pattern ?? string.Empty, SearchOption.AllDirectories))
        {
            try
            {
                Console.WriteLine($"Loading '{filePath}' ...");
                // Blocks on the async load; the scan root is passed along with the file.
                var loadedAssembly = assemblyLoader.LoadAssemblyFileAsync(filePath, [path]).GetAwaiter().GetResult();
                if (loadedAssembly is null)
                {
                    continue;
                }

                AddRange(bootStrappers, GetImplementationOf<IHostBootstrapper>(loadedAssembly));
                AddRange(interceptors, GetImplementationOf<IWorkflowStartStopInterceptor>(loadedAssembly));
            }
            catch (Exception)
            {
                // ignore non-assembly/PE or reflection-unsafe files
            }
        }
    }

    private void AddRange(ConcurrentBag<Type> target, IEnumerable<Type> source)
    {
        foreach (var item in source)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Returns concrete classes assignable to `T`, including types that implement it through a base
    /// class; a null assembly yields an empty sequence.
    /// </summary>
    private IEnumerable<Type> GetImplementationOf<T>(Assembly? assembly)
    {
        if (assembly is null)
        {
            return [];
        }

        var list = new List<Type>();
        foreach (var type in assembly.GetTypes())
        {
            if (type.IsInterface || type.IsAbstract)
            {
                continue;
            }

            if (typeof(T).IsAssignableFrom(type))
            {
                list.Add(type);
            }
        }

        return list;
    }
}
