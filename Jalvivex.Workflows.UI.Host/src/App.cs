/*
 * Applies a pending self-update, allocates a console, builds the managed host from configuration,
 * and starts the WPF main window from that host's services. The constructor captures bootstrap
 * settings through the configuration callback and passes them to Build. It also routes Serilog
 * output into a shared in-memory sink and registers hint paths with the assembly loader. OnStartup
 * shows the window and runs the host, and Window_Loaded starts update checks. A background task
 * then opens files, assemblies, a workspace or Visual Studio projects named in configuration.
 * ResolveDirectoryPath turns the vsprojectpath setting into a directory for both the constructor
 * and the loaded handler.
 */
using Jalvivex.Workflows.Contracts.Dto;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Contracts.Hosting;
using Jalvivex.Workflows.Extensions.Hosting;
using Jalvivex.Workflows.Extensions.Services;
using Jalvivex.Workflows.UI.Core;
using Jalvivex.Workflows.UI.Core.NativeMethods;
using Jalvivex.Workflows.UI.Core.Sink;
using Jalvivex.Workflows.UI.Core.ViewModels;
using Jalvivex.Workflows.UI.Host.Updates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Jalvivex.Workflows.UI.Host;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public sealed partial class App : Application
{
    /// <summary>
    /// Stays null when a pending update was applied, so any code touching it must check
    /// _updatePending first, as OnStartup does.
    /// </summary>
    private readonly Microsoft.Extensions.Hosting.IHost _host;
    private readonly bool _updatePending;

    public App()
    {
        // Catch all exceptions and log them to a file
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            var exception = (Exception)e.ExceptionObject;
            // Written relative to the current working directory, and each crash overwrites the
            // previous file.
            File.WriteAllText($"crash.log", exception.ToString());
        };

        // Returning here skips host construction entirely, leaving _host unassigned; OnStartup
        // then shuts the application down.
        if (SelfUpdater.ApplyPendingUpdateIfAny())
        {
            _updatePending = true;
            return;
        }

        // Detaching from any inherited console first lets AllocConsole create a fresh one, since
        // allocation fails while the process is still attached to a console.
        Kernel32.FreeConsole();
        if (Kernel32.AllocConsole())
        {
            Console.WriteLine("Console allocated");
        }
        else
        {
            // Reads the error code left by the failed allocation so it can be reported.
            int errorCode = Marshal.GetLastWin32Error();
            Console.WriteLine($"Unable to allocate console: {errorCode}");
        }

        var managedHostBoostrapper = new ManagedHostBuilder();

        // These locals are assigned inside the configuration callback and read when Build's
        // arguments are evaluated. Left empty, the pattern falls back to *.dll.
        string bootstrapperPath = string.Empty;
        string boostrapperPathPattern = string.Empty;
        string vsprojectpath = string.Empty;
        StringLoggerSink loggerSink = new();

        managedHostBoostrapper.PrepareConfiguration(c =>
        {
            bootstrapperPath = c.GetValue<string>("bootstrapFrom");
            boostrapperPathPattern = c.GetValue<string>("bootstrapFromPattern");
            // A relative path is resolved by ResolveDirectoryPath, which may search parent folders
            // of the application directory.
            vsprojectpath = ResolveDirectoryPath(c.GetValue<string>("vsprojectpath"));

            // When no explicit assembly bootstrap path is configured, the host can still
            // pre-load generated libraries directly from a Visual Studio project folder.
            // We resolve the first \".csproj\" in that folder, read its output assembly metadata,
            // and use it as the initial dynamic assembly/service bootstrap source.
            if (string.IsNullOrWhiteSpace(bootstrapperPath) && !string.IsNullOrWhiteSpace(vsprojectpath) && Directory.Exists(vsprojectpath))
            {
                var vsProjectEntry = Directory.GetFiles(vsprojectpath, "*.csproj", SearchOption.TopDirectoryOnly).FirstOrDefault();
                if (!string.IsNullOrEmpty(vsProjectEntry))
                {
                    // The callback is synchronous, so the project read is blocked on until it
                    // completes.
                    var projectInformation = new VisualStudioProjectService().ReadAsync(vsProjectEntry, CancellationToken.None).GetAwaiter().GetResult();
                    bootstrapperPath = projectInformation.OutputPath;
                    // For a project named Foo, the pattern becomes Foo*.dll, matching its output
                    // assembly and any similarly prefixed libraries.
                    boostrapperPathPattern = projectInformation.Name + "*.dll";
                }
            }
        });

        managedHostBoostrapper.PrepareServices(s =>
        {
            // The same sink instance is handed to Serilog below, so anything resolving
            // StringLoggerSink sees the host's log output.
            s.AddSingleton(loggerSink);
            s.AddSingleton<IManagedHostBuilder>(managedHostBoostrapper);
            // The manifest URL is read from configuration when the service is first resolved, not
            // when it is registered.
            s.AddSingleton(sp => new UpdateService(sp.GetRequiredService<IConfigurationManager>().GetValue<string>("Updates:ManifestUrl")));
            // Application.Current.Dispatcher is captured at first resolution, which happens in
            // OnStartup on the UI thread.
            s.AddSingleton(sp => new UpdateCoordinator(sp.GetRequiredService<UpdateService>(), Application.Current.Dispatcher));
        });

        _host = managedHostBoostrapper.Build(
            [bootstrapperPath],
            string.IsNullOrWhiteSpace(boostrapperPathPattern) ? "*.dll" : boostrapperPathPattern,
            builder =>
            {
                builder.Services.AddSerilog((_, loggerConfiguration) =>
                {
                    // Pass the loaded .NET configuration into Serilog so logger-specific settings
                    // from appsettings.xxx.json are interpreted uniformly even across non-default hosts.
                    loggerConfiguration.ReadFrom.Configuration(builder.Configuration);
                    // Adds the shared sink alongside whatever sinks the configuration defines.
                    loggerConfiguration.WriteTo.Sink(loggerSink);
                });
            });


        // Hint paths are separated by commas or semicolons, with empty entries dropped; for
        // example "C:\a;;C:\b" yields two paths, and any that do not exist are skipped.
        var hintPaths = _host.Services.GetRequiredService<IConfigurationManager>().GetValue<string>("hintpaths");
        var assemblyLoaderService = _host.Services.GetService<IAssemblyLoaderService>();
        if (!string.IsNullOrWhiteSpace(hintPaths))
        {
            foreach (string path in hintPaths.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Directory.Exists(path) && assemblyLoaderService is not null)
                {
                    assemblyLoaderService.AddHintPath(path);
                }
            }
            // The loader cache is refreshed once after all paths are added rather than after each
            // one.
            assemblyLoaderService.UpdateCache();
        }
    }
    /// <summary>
    /// Releases the console allocated in the constructor.
    /// </summary>
    ~App()
    {
        Kernel32.FreeConsole();
    }
    /// <summary>
    /// Startup event, handle all events we would like to process before showing our view.
    /// </summary>
    /// <param name="e"></param>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // The constructor applied an update and built no host, so nothing below may run.
        if (_updatePending)
        {
            Shutdown();
            return;
        }

        var config = _host.Services.GetRequiredService<IConfigurationManager>();

        var window = _host.Services.GetRequiredService<MainWindow>();
        var windowDataContext = _host.Services.GetService<MainViewModel>();
        window.DataContext = windowDataContext;
        window.UpdateCoordinator = _host.Services.GetRequiredService<UpdateCoordinator>();

        // Subscribed before Show so the Loaded event cannot be missed.
        window.Loaded += Window_Loaded;
        window.Show();
        base.OnStartup(e);

        // With nohoststart set, the window stays open but the host's hosted services are never
        // started.
        if (config.GetValue("nohoststart", defaultValue: false))
            return;

        // Completes only when the host stops, keeping the host running for the window's lifetime.
        await _host.RunAsync();
    }
    /// <summary>
    /// The <paramref name="args"/> will be passed into the mainwindow after it was loaded.
    /// This is particulary useful in case of file associations to open the related project file
    /// and the like.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Update checks start on the UI thread, while the remaining work runs on a pool thread.
        // Faults from that work are only written to the console.
        var configuration = _host.Services.GetRequiredService<IConfigurationManager>();
        var windowDataContext = _host.Services.GetService<MainViewModel>();
        if (!configuration.GetValue("Updates:Disabled", defaultValue: false))
        {
            _host.Services.GetRequiredService<UpdateCoordinator>().StartPeriodicChecks();
        }

        // Load the dependencies
        _ = Task.Run(async () =>
        {
            if (!configuration.GetValue("skipfileassociation", defaultValue: false))
            {
                // The shell replaces %1 with the opened file's path, so launching a .awf file
                // passes it via --open, matching the open setting checked below.
                var association = new FileAssociation
                {
                    ExecutableFilePath = Environment.ProcessPath ?? "",
                    Extension = ".awf",
                    FileTypeDescription = "JALVIVEX Workflow Project",
                    ProgId = "JALVIVEX_WORKFLOW_PROJECT",
                    Parameters =
                    [
                        "--open \"%1\""
                    ],

                };
                FileAssociations.EnsureAssociationsSet(association);
            }

            var openWhat = configuration.GetValue<string>("open");
            if (!string.IsNullOrWhiteSpace(openWhat) && File.Exists(openWhat))
            {
                // The file is read off the UI thread, and only the editor update is marshalled to
                // the dispatcher.
                var data = await File.ReadAllBytesAsync(openWhat);
                // The editor's collections are bound to the view, so the open runs on the UI thread.
                await Dispatcher.InvokeAsync(() =>
                {
                    windowDataContext.EditorViewModel.FileName = openWhat;
                    windowDataContext.EditorViewModel.OpenWorkflow(data);
                });
            }

            var paths = configuration.GetValue<string>("loadassembliesfrom");
            if (!string.IsNullOrWhiteSpace(paths))
            {
                foreach (string path in paths.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (Directory.Exists(path))
                    {
                        // Not awaited, so each folder load proceeds concurrently with the steps
                        // that follow.
                        windowDataContext?.LoadAssembliesFromAsync(path);
                    }
                }
            }

            var assemblies = configuration.GetValue<string>("loadassembly");
            if (!string.IsNullOrWhiteSpace(assemblies))
            {
                foreach (string path in assemblies.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (File.Exists(path))
                    {
                        // Also not awaited, like the folder loads above.
                        windowDataContext?.LoadAssemblyFromAsync(path);
                    }
                }
            }

            var workspaceDirectory = configuration.GetValue<string>("workspace");
            if (!string.IsNullOrWhiteSpace(workspaceDirectory) && Directory.Exists(workspaceDirectory))
            {
                windowDataContext?.ProjectExplorerViewModel?.Open(workspaceDirectory);
            }


            // Note:
            // If no project is given we can try to find one in the given or default project path
            // to auto load dll paths and e.g. namespaces too
            var visualStudioProject = configuration.GetValue<string>("vsproject");
            // An explicit project file is loaded first; a project found under vsprojectpath below
            // is loaded as well, so both can apply.
            if (!string.IsNullOrWhiteSpace(visualStudioProject) && File.Exists(visualStudioProject))
            {
                Console.WriteLine($"Loading Visual Studio Project: '{visualStudioProject}' ...");
                await windowDataContext?.LoadVisualStudioProjectAsync(visualStudioProject);
            }

            // Resolved the same way as in the constructor, so both places agree on the folder.
            var visualStudioProjectPath = ResolveDirectoryPath(configuration.GetValue<string>("vsprojectpath"));
            if (!string.IsNullOrWhiteSpace(visualStudioProjectPath) && Directory.Exists(visualStudioProjectPath))
            {
                // Only the top directory is searched, and the first .csproj returned is used.
                var visualStudioProjectEntry = Directory.GetFiles(visualStudioProjectPath, "*.csproj", SearchOption.TopDirectoryOnly).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(visualStudioProjectEntry))
                {
                    Console.WriteLine($"Project found: '{visualStudioProjectEntry}' - Loading ...");
                    await windowDataContext?.LoadVisualStudioProjectAsync(visualStudioProjectEntry);
                }
                else
                {
                    Console.WriteLine($"No project found at the given path: {visualStudioProjectPath}");
                }
            }
        }).ContinueWith(t => Console.WriteLine($"Startup loading failed: {t.Exception}"), TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Empty or rooted paths are returned unchanged. A relative path is first tried against the
    /// working directory, then against each ancestor of the application base directory. If no
    /// candidate exists, the working-directory result is returned anyway, and callers check
    /// Directory.Exists themselves.
    /// </summary>
    private static string ResolveDirectoryPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
        {
            // Null or whitespace passes through as is; callers test it with IsNullOrWhiteSpace.
            return path!;
        }

        var fullPath = Path.GetFullPath(path);
        if (Directory.Exists(fullPath))
        {
            return fullPath;
        }

        var currentDirectory = AppContext.BaseDirectory;
        while (currentDirectory is not null)
        {
            // BaseDirectory ends with a separator, so the first step only strips it and the base
            // directory itself is tried first. For C:\app\bin\ and "samples", the candidates are
            // C:\app\bin\samples, C:\app\samples and C:\samples, and the loop stops once the root
            // yields null.
            currentDirectory = Path.GetDirectoryName(currentDirectory);
            if (currentDirectory is null)
                break;

            var resolvedPath = Path.GetFullPath(path, currentDirectory);
            if (Directory.Exists(resolvedPath))
            {
                return resolvedPath;
            }
        }

        // May name a directory that does not exist.
        return fullPath;
    }
}
