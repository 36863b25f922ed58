/*
 * This view model sits at the top of the editor. It wires the injected child view models together,
 * exposes the commands bound by the main window, and turns log events from the string sink into
 * lines in three output panes. Folder loads remember each loaded file path in
 * _loadedAssemblyPaths, so a later batch skips it. Loaded assemblies go to
 * EditorViewModel.CreateAvailableTasksAndTriggers, and then the project explorer refreshes its
 * virtual file systems. Pane writes are queued on the WPF dispatcher and stop once Dispose sets
 * _isDisposed.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Threading;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Extensions.Services;
using Jalvivex.Workflows.UI.Core.Shared;
using Jalvivex.Workflows.UI.Core.Sink;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Serilog.Events;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

public sealed class MainViewModel : ObservableObject, IDisposable
{
	private bool _debugOutputEnabled;
	private bool _errorOutputEnabled;
	private bool _isPublishPopupOpen;
	/// <summary>
	/// OpenHandlerFunc reads this before queuing a write and again inside the queued delegate,
	/// because Dispose sets the pane collections to null.
	/// </summary>
	private bool _isDisposed;

	// Cached path-based load decisions
	private readonly HashSet<string> _loadedAssemblyPaths = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// OpenHandlerFunc routes Warning and above here, Information to GeneralOutput, and every other
	/// level to DebugOutput.
	/// </summary>
	private ObservableCollection<string> _errorOutput = new RollingObservableCollection<string>(5000);
	private ObservableCollection<string> _debugOutput = new RollingObservableCollection<string>(5000);
	private ObservableCollection<string> _generalOutput = new RollingObservableCollection<string>(5000);

	private readonly ILogger<MainViewModel> _logger;
	private readonly ILoggerFactory _loggerFactory;
	private readonly IAssemblyLoaderService _assemblyLoaderService;

	private PublishViewModel _publishViewModel;
	private WorkflowHostViewModel _workflowHostViewModel;
	private PrefabManagerViewModel _prefabManagerViewModel;
	private ToolboxViewModel _toolboxViewModel;
	private AiAssistantViewModel _aiAssistantViewModel;
	private WeakReference<EventHandler<EventArgs>> _logEventHandlerRef;

	/// <summary>
	/// The project explorer is initialised only after EditorViewModel is assigned, and logging is
	/// hooked up last, once every pane property is set.
	/// </summary>
	public MainViewModel(IServiceProvider serviceProvider,
		ILoggerFactory loggerFactory,
		StringLoggerSink loggerSink,
		EditorViewModel editorViewModel,
		ProjectExplorerViewModel projectExplorerViewModel,
		PublishViewModel publishViewModel,
		WorkflowHostViewModel workflowHostViewModel,
		IAssemblyLoaderService assemblyLoaderService,
		PrefabManagerViewModel prefabManagerViewModel,
		AiAssistantViewModel aiAssistantViewModel)
	{
		_loggerFactory = loggerFactory;
		_assemblyLoaderService = assemblyLoaderService;
		_logger = _loggerFactory.CreateLogger<MainViewModel>();

		EditorViewModel = editorViewModel;
		ProjectExplorerViewModel = projectExplorerViewModel;
		PublishViewModel = publishViewModel;
		WorkflowHostViewModel = workflowHostViewModel;
		WorkflowHostViewModel.EditorViewModel = editorViewModel;
		PrefabManagerViewModel = prefabManagerViewModel;
		AiAssistantViewModel = aiAssistantViewModel;
		ToolboxViewModel = new ToolboxViewModel(editorViewModel);
		CreatePrefabCommand = new DelegateCommand(CreatePreFab);
		InsertPrefabCommand = new DelegateCommand(InsertPrefab);

		LoadProjectFolderCommand = new DelegateCommand(LoadProjectFolder);
		LoadAssembliesFromCommand = new DelegateCommand(async () => await LoadAssembliesFromAsync());
		PublishWorkflowCommand = new DelegateCommand(PublishWorkflow);
		EditPackagesCommand = new DelegateCommand(EditPackages);
		NewWorkflowIdCommand = new DelegateCommand(NewWorkflowId);
		LoadVsProjectCommand = new DelegateCommand(LoadVsProject);

		ProjectExplorerViewModel?.Initialize(EditorViewModel);
		SetupLogging(loggerSink);
	}

	/// <summary>
	/// The project's packages are installed one at a time, each awaited before the next, skipping
	/// the listed framework packages. Then the task and extension assemblies in the project's
	/// output path are loaded into the editor.
	/// </summary>
	public async Task LoadVisualStudioProjectAsync(string fileName, CancellationToken cancellationToken = default)
	{
		_logger.LogInformation("Loading VS project information from '{FileName}'...", fileName);
		var visualStudioProjectService = new VisualStudioProjectService();
		var projectData = await visualStudioProjectService.ReadAsync(fileName, CancellationToken.None);

		var packageViewModel = new PackageEditorViewModel(EditorViewModel, _assemblyLoaderService, _loggerFactory);
		// The check below compares case-insensitively, so a reference named 'jalvivex.workflows'
		// is skipped too.
		var excludedPackages = new HashSet<string>
		{
			"Jalvivex.Workflows",
			"Jalvivex.Workflows.Contracts",
			"Jalvivex.Workflows.Tasks",
			"Jalvivex.Workflows.Extensions",
			"Jalvivex.Workflows.UI.Host",
		};
		foreach (var package in projectData.Packages)
		{
			if (excludedPackages.Contains(package.Name, StringComparer.OrdinalIgnoreCase)) continue;
			// One view model is reused for every package, with PackageName and Version overwritten
			// before each Add, so the installs must stay sequential.
			packageViewModel.PackageName = package.Name;
			packageViewModel.Version = package.Version;
			_logger.LogInformation("\t* Installing package '{Package}'...", package);
			// WaitAsync lets cancellation end the wait; it does not stop the Add task that is
			// already running.
			await packageViewModel.Add().WaitAsync(cancellationToken);
		}

		_logger.LogInformation("Loading project assemblies from '{OutputPath}'...", projectData.OutputPath);
		var assemblies = await LoadAssembliesFromPathAsync(projectData.OutputPath);
		EditorViewModel.CreateAvailableTasksAndTriggers(assemblies);
	}

	/// <summary>
	/// This is async void, so nothing awaits it and it must catch every failure itself, logging it
	/// and showing a message box.
	/// </summary>
	private async void LoadVsProject()
	{
		try
		{
			var dialog = new OpenFileDialog
			{
				Filter = "Visual Studio C# Project (*.csproj)|*.csproj|All Files (*.*)|*.*",
				FilterIndex = 0,
				RestoreDirectory = true
			};

			// The task is awaited, so failures during the load reach this catch block.
			if (dialog.ShowDialog() == true)
				await LoadVisualStudioProjectAsync(dialog.FileName, CancellationToken.None);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error loading Visual Studio Project file");
			MessageBox.Show($"Failed to load Visual Studio Project: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	/// <summary>
	/// These are plain auto-properties, so assigning them raises no PropertyChanged, unlike the
	/// SetField-backed properties below.
	/// </summary>
	public EditorViewModel EditorViewModel { get; set; }
	public ProjectExplorerViewModel ProjectExplorerViewModel { get; set; }

	public PublishViewModel PublishViewModel
	{
		get => _publishViewModel;
		set => SetField(ref _publishViewModel, value);
	}

	public WorkflowHostViewModel WorkflowHostViewModel
	{
		get => _workflowHostViewModel;
		set => SetField(ref _workflowHostViewModel, value);
	}

	public PrefabManagerViewModel PrefabManagerViewModel
	{
		get => _prefabManagerViewModel;
		set => SetField(ref _prefabManagerViewModel, value);
	}

	public ToolboxViewModel ToolboxViewModel
	{
		get => _toolboxViewModel;
		set => SetField(ref _toolboxViewModel, value);
	}

	public AiAssistantViewModel AiAssistantViewModel
	{
		get => _aiAssistantViewModel;
		set => SetField(ref _aiAssistantViewModel, value);
	}

	public ObservableCollection<string> ErrorOutput
	{
		get => _errorOutput;
		set => SetField(ref _errorOutput, value);
	}

	public ObservableCollection<string> GeneralOutput
	{
		get => _generalOutput;
		set => SetField(ref _generalOutput, value);
	}

	public ObservableCollection<string> DebugOutput
	{
		get => _debugOutput;
		set => SetField(ref _debugOutput, value);
	}

	public INodifyCommand LoadProjectFolderCommand { get; }
	public INodifyCommand LoadAssembliesFromCommand { get; }
	public INodifyCommand LoadVsProjectCommand { get; }
	public INodifyCommand PublishWorkflowCommand { get; }
	public INodifyCommand EditPackagesCommand { get; }
	public INodifyCommand NewWorkflowIdCommand { get; }
	public INodifyCommand CreatePrefabCommand { get; }
	public INodifyCommand InsertPrefabCommand { get; }

	private void InsertPrefab()
	{
		_prefabManagerViewModel?.InsertCommand?.Execute(null);
	}

	private void CreatePreFab()
	{
		_prefabManagerViewModel?.AddCommand?.Execute(null);
	}

	/// <summary>
	/// A fresh package editor view model is built for each opening. The window is owned by the main
	/// window when one exists.
	/// </summary>
	private void EditPackages()
	{
		var viewModel = new PackageEditorViewModel(EditorViewModel, _assemblyLoaderService, _loggerFactory);
		var window = new Views.PackageEditorWindow
		{
			DataContext = viewModel,
			Owner = Application.Current?.MainWindow
		};
		window.ShowDialog();
	}

	/// <summary>
	/// The workflow's Guid is replaced in memory only after a Yes answer. Without an open workflow
	/// the method returns silently.
	/// </summary>
	private void NewWorkflowId()
	{
		var workflow = EditorViewModel?.GetWorkflow();
		if (workflow == null) return;

		var result = MessageBox.Show(
			$"Current workflow Id: {workflow.Id}\n\n" +
			"Generate a new Id for this workflow?\n" +
			"Use this if the workflow is a copy of another workflow that should be hosted separately. " +
			"Hosting treats the Id as the workflow identity, so the workflow will be seen as a new workflow.",
			"New Workflow Id",
			MessageBoxButton.YesNo,
			MessageBoxImage.Warning);

		if (result != MessageBoxResult.Yes) return;

		var oldId = workflow.Id;
		workflow.Id = Guid.NewGuid();
		_logger.LogInformation("Workflow Id changed from {OldId} to {NewId}", oldId, workflow.Id);
		MessageBox.Show(
			$"New workflow Id: {workflow.Id}\n\nRemember to save the workflow.",
			"New Workflow Id",
			MessageBoxButton.OK,
			MessageBoxImage.Information);
	}

	/// <summary>
	/// The editor is assigned before Update runs, and the popup opens only after both.
	/// </summary>
	private void PublishWorkflow()
	{
		if (EditorViewModel == null) return;

		PublishViewModel.EditorViewModel = EditorViewModel;
		PublishViewModel.Update(EditorViewModel.GetWorkflow());
		PublishViewModel.IsPublishPopupOpen = true;
	}

	private void LoadProjectFolder()
	{
		var dialog = new OpenFolderDialog { AddToRecent = true };
		var hasFolder = dialog.ShowDialog() == true;

		if (hasFolder && dialog.FolderNames.Any())
		{
			var selectedFolderName = dialog.FolderNames.FirstOrDefault();
			ProjectExplorerViewModel?.Open(selectedFolderName);
		}
		else
		{
			_logger.LogWarning("No folder selected.");
		}
	}

	private async Task LoadAssembliesFromAsync()
	{
		var dialog = new OpenFolderDialog { AddToRecent = true };
		var hasFolder = dialog.ShowDialog() == true;

		if (!hasFolder || !dialog.FolderNames.Any())
		{
			_logger.LogWarning("No folder selected.");
			return;
		}

		var selectedFolderName = dialog.FolderNames.FirstOrDefault();
		await LoadAssembliesFromAsync(selectedFolderName);
	}

	/// <summary>
	/// A null, empty or missing folder only logs a warning. Otherwise any exception is logged, not
	/// rethrown, so callers never see a failure.
	/// </summary>
	public async Task LoadAssembliesFromAsync(string path)
	{
		if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
		{
			_logger.LogWarning("Invalid path: {Path}", path);
			return;
		}

		try
		{
			// Called with null before every load, here and in LoadAssemblyFromAsync.
			_assemblyLoaderService.UpdateCache(null);

			// Load assembly files and use them directly instead of filtering loaded assemblies
			_logger.LogInformation("Loading assemblies from {Path}", path);
			var newAssemblies = await LoadAssembliesFromPathAsync(path);

			if (EditorViewModel != null)
			{
				EditorViewModel.AssemblyFolders.Add(path);
				// Distinct keeps one entry when the same folder is loaded twice, but it compares
				// case-sensitively, so 'C:\Libs' and 'c:\libs' both stay.
				EditorViewModel.AssemblyFolders = EditorViewModel.AssemblyFolders.Distinct().ToList();

				EditorViewModel.CreateAvailableTasksAndTriggers(newAssemblies);
			}

			// Update virtual file systems
			ProjectExplorerViewModel?.UpdateVirtualFileSystems();
			// The count covers only assemblies loaded by this call, not files skipped as already
			// loaded.
			_logger.LogInformation("Loaded {Count} assemblies from {Path}", newAssemblies.Count, path);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error loading assemblies from {Path}", path);
		}
	}

	/// <summary>
	/// An assembly already in the AppDomain is skipped. Otherwise the loader service is tried,
	/// probing the file's folder and the .packages folder beside the application, with
	/// Assembly.LoadFrom as the fallback when it returns null. Unlike the folder loaders, this does
	/// not record the path in _loadedAssemblyPaths.
	/// </summary>
	public async Task LoadAssemblyFromAsync(string assemblyFile)
	{
		if (string.IsNullOrEmpty(assemblyFile) || !File.Exists(assemblyFile))
		{
			_logger.LogWarning("Invalid assembly file: {AssemblyFile}", assemblyFile);
			return;
		}

		try
		{
			_logger.LogInformation("Loading assembly '{AssemblyFile}'...", assemblyFile);
			_assemblyLoaderService.UpdateCache(null);
			var nugetFolder = Path.Combine(AppContext.BaseDirectory, ".packages");

			var assemblyName = AssemblyName.GetAssemblyName(assemblyFile);
			// This compares assembly names, not paths, so a second copy of a loaded assembly from
			// another folder counts as loaded.
			var isAssemblyLoaded = AppDomain.CurrentDomain.GetAssemblies().Any(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), assemblyName));
			if (isAssemblyLoaded)
			{
				_logger.LogInformation("Assembly {AssemblyFile} already loaded.", assemblyFile);
				return;
			}

			// Pass additional folders to search for dependencies
			var assembly = await _assemblyLoaderService.LoadAssemblyFileAsync(assemblyFile, [
				Path.GetDirectoryName(assemblyFile),
				nugetFolder
			]);

			if (assembly == null)
			{
				_logger.LogWarning("Failed to load assembly '{AssemblyFile}' with loader service, trying direct load...", assemblyFile);
				assembly = Assembly.LoadFrom(assemblyFile);
			}

			// LoadFrom throws rather than returning null, so its failures reach the catch below.
			if (assembly != null)
			{
				_logger.LogInformation("Successfully loaded assembly: {AssemblyName}", assembly.GetName().Name);

				// Process the assembly
				EditorViewModel?.CreateAvailableTasksAndTriggers([assembly]);
				ProjectExplorerViewModel?.UpdateVirtualFileSystems();
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error loading assembly '{AssemblyFile}'", assemblyFile);
		}
	}

	/// <summary>
	/// This returns only the assemblies loaded by this call. An empty list means the folder was
	/// missing, had no new candidates, or every candidate was skipped or failed.
	/// </summary>
	public async Task<List<Assembly>> LoadAssembliesFromPathAsync(string path)
	{
		if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
			return [];

		// Both patterns search all subfolders. For example, 'A.Tasks.Extensions.dll' matches both
		// and appears twice, and bin\Debug\A.Tasks.dll and bin\Release\A.Tasks.dll share a file
		// name; the lookup keeps one file per name, the one with the latest LastWriteTime.
		var assemblyFiles = Directory.GetFiles(path, "*.Tasks*.dll", SearchOption.AllDirectories)
			.Concat(Directory.GetFiles(path, "*.Extensions*.dll", SearchOption.AllDirectories))
			.Where(file => !_loadedAssemblyPaths.Contains(file));

		// Pick newest per file name to avoid ambiguity
		var assemblyFilesToLoad = assemblyFiles
			.ToLookup(Path.GetFileName, x => x)
			.Select(x => x.OrderByDescending(y => new FileInfo(y).LastWriteTime).First())
			.ToArray();

		// This is reached when nothing matches or every matching path was loaded by an earlier
		// call.
		if (!assemblyFilesToLoad.Any())
		{
			_logger.LogInformation("No new assemblies found in {Path}", path);
			return [];
		}

		var nugetFolder = Path.Combine(AppContext.BaseDirectory, ".packages");

		// Load assemblies with some level of concurrency (limited)
		var loadedAssemblies = new System.Collections.Concurrent.ConcurrentBag<Assembly>();
		// This set is seeded with the simple names already in the AppDomain. Each successful load
		// adds its name, so a candidate with that name processed later in this batch is skipped.
		var alreadyLoadedAssemblies = new HashSet<string>(AppDomain.CurrentDomain
			.GetAssemblies()
			.Select(a => a.GetName().Name), StringComparer.OrdinalIgnoreCase);

		// Limit concurrency to the number of processors so we don't over-saturate I/O
		var throttler = new SemaphoreSlim(Environment.ProcessorCount, Environment.ProcessorCount);

		// WhenAll completes inside the try, so the semaphore is disposed only after no task can
		// still wait on it or release it.
		try
		{
			var tasks = assemblyFilesToLoad.Select(async file =>
			{
				try
				{
					// The wait sits outside the inner try, so Release runs only after a slot was
					// actually taken.
					await throttler.WaitAsync();
					try
					{
						// skip if we already loaded this path in a prior batch
						if (_loadedAssemblyPaths.Contains(file)) return;

						// This reads metadata without loading the file. A file that is not a
						// managed assembly throws here, and the outer catch logs it as a warning.
						var assemblyName = AssemblyName.GetAssemblyName(file);

						// Check if already loaded in AppDomain
						if (alreadyLoadedAssemblies.Contains(assemblyName.Name)) return;

						var assembly = await _assemblyLoaderService.LoadAssemblyFileAsync(file, [
							Path.GetDirectoryName(file),
							path,
							nugetFolder
						]);

						// A null result is not recorded, so the same path is tried again on a
						// later call.
						if (assembly != null)
						{
							loadedAssemblies.Add(assembly);
							_loadedAssemblyPaths.Add(file);
							alreadyLoadedAssemblies.Add(assembly.GetName().Name);
							_logger.LogDebug("Loaded assembly: {AssemblyName}", assembly.GetName().Name);
						}
					}
					finally
					{
						throttler.Release();
					}
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "Failed to load assembly {File}", file);
				}
			});

			// Each task catches its own exceptions, so WhenAll completes even when some files
			// fail.
			await Task.WhenAll(tasks);

			_logger.LogInformation("Successfully loaded {Count} assemblies", loadedAssemblies.Count);
			return [.. loadedAssemblies];
		}
		finally
		{
			throttler.Dispose();
		}
	}

	/// <summary>
	/// Only event arguments of type LogEventArgs reach OpenHandlerFunc; any other type is ignored.
	/// </summary>
	private void SetupLogging(StringLoggerSink loggerSink)
	{
		_logEventHandlerRef = new WeakReference<EventHandler<EventArgs>>((sender, e) =>
		{
			if (e is LogEventArgs args)
				OpenHandlerFunc(sender, args);
		});
		loggerSink.NewLogHandler += (sender, e) =>
		{
			if (e is LogEventArgs args)
				OpenHandlerFunc(sender, args);
		};
	}

	/// <summary>
	/// This yields the entry assembly's target framework name, or null when it has none, followed
	/// by the fixed .NETStandard 2.0 moniker.
	/// </summary>
	private static IEnumerable<string> GetRunningFramework()
	{
		var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<TargetFrameworkAttribute>();

		return new[]
		{
			version?.FrameworkName,
			".NETStandard,Version=v2.0"
		};
	}

	private void OpenHandlerFunc(object a, LogEventArgs args)
	{
		if (Application.Current == null || _isDisposed) return;
		try
		{
			// InvokeAsync queues the write and returns at once, so the sink can raise events from
			// any thread without blocking.
			Application.Current.Dispatcher.InvokeAsync(() =>
			{
				if (_isDisposed) return;
				var ev = args.Log;
				// For example, an event at 14:03:07.250 whose exception message is 'boom', with no
				// inner exception, becomes '[14:03:07.250] <message> - boom - Inner: '.
				var logMessage = $"[{ev.Timestamp:HH:mm:ss.fff}] {ev.RenderMessage()}" +
				                 (ev.Exception != null ? $" - {ev.Exception.Message} - Inner: {ev.Exception?.InnerException?.Message}" : string.Empty);
				// Verbose and Debug both fall to the default branch.
				switch (ev.Level)
				{
					case LogEventLevel.Information:
						GeneralOutput.Add(logMessage);
						break;
					case LogEventLevel.Warning:
					case LogEventLevel.Error:
					case LogEventLevel.Fatal:
						ErrorOutput.Add(logMessage);
						break;
					default:
						DebugOutput.Add(logMessage);
						break;
				}
			});
		}
		catch (Exception)
		{
			// ignored
		}
	}

	/// <summary>
	/// After this the three pane getters return null.
	/// </summary>
	public void Dispose()
	{
		// Safe to call more than once. Pane writes that are already queued on the dispatcher
		// skip writing once _isDisposed is set.
		if (_isDisposed) return;
		_isDisposed = true;

		_errorOutput?.Clear();
		_debugOutput?.Clear();
		_generalOutput?.Clear();

		_errorOutput = null;
		_debugOutput = null;
		_generalOutput = null;
	}
}
