using System.Collections;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Jalvivex.Workflows;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Constants;
using Jalvivex.Workflows.Contracts.Dto;
using Jalvivex.Workflows.Contracts.Events;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Contracts.Tasks;
using Jalvivex.Workflows.Tasks;
using Jalvivex.Workflows.Triggers;
using Jalvivex.Workflows.UI.Core.ViewModels.ContextMenu;
using Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels;
using Jalvivex.Workflows.UI.Core.ViewModels.TriggerViewModel;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Nodify;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Jalvivex.Workflows.UI.Core.Services;
using Jalvivex.Workflows.UI.Core.Contracts.Services;
using Jalvivex.Workflows.UI.Core.Shared;
using Jalvivex.Workflows.Extensions.Services;
using Jalvivex.Workflows.Contracts.Services;
using Jalvivex.Workflows.UI.Core.Layout;
using Point = System.Windows.Point;

namespace Jalvivex.Workflows.UI.Core.ViewModels
{
    /// <summary>
    /// Holds and controls a single Editor
    /// </summary>
    public sealed class EditorViewModel : ObservableObject, IDisposable
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly IServiceProvider _serviceProvider;
        private readonly IProjectContainerService _compilerService;
        private readonly IAssemblyLoaderService _assemblyLoaderService;
        private readonly ILogger<EditorViewModel> _logger;
        private readonly EditorWorkflowRuntime _runtime;
        private HostedWorkflowSource _hostedSource;
        private NodeViewModelBase _selectedNode;
        private NodifyObservableCollection<NodeViewModelBase> _selectedNodes;
        private Point _mousePosition;
        private string _fileName;
        private bool _isRunning;
        private bool _isStopped;
        private bool _useCircuitConnections;
        private string _title;
        private bool _isDisposed;
        private ObservableCollection<WorkflowTaskEventArgs> _events;
        private readonly ConcurrentDictionary<string, List<Type>> _assemblyTypeCache = new();
        private readonly RecentFilesService _recentFilesService;
        private int _taskCatalogVersion;
        private readonly string _baseTitle;

        public IWorkflow GetWorkflow() => _runtime.Current;

        /// <summary>
        /// Raised when the editor should fit the whole graph into the visible canvas area,
        /// once freshly created NodeViewModels have measured their actual sizes.
        /// </summary>
        public event System.EventHandler FitToViewRequested;

        #region Collections

        /// <summary>
        /// Gets all available <see cref="TaskProviderAttribute"/> for selecting.
        /// </summary>
        public ObservableCollection<TriggerNodeViewModel> AvailableTriggers { get; }

        /// <summary>
        /// Gets all available <see cref="TaskProviderAttribute"/> loaded
        /// </summary>
        public ObservableCollection<TaskNodeViewModel> AvailableTasks { get; }

        /// <summary>
        /// Gets all nodes
        /// </summary>
        public ObservableCollection<NodeViewModelBase> Nodes { get; }

        /// <summary>
        /// Gets all connections
        /// </summary>
        public ObservableCollection<ConnectionViewModel> Connections { get; }

        /// <summary>
        /// Gets the <see cref="OperationsMenuViewModel"/>
        /// </summary>
        public OperationsMenuViewModel OperationsMenu { get; }

        /// <summary>
        /// Gets <see cref="PendingConnectionViewModel"/>
        /// </summary>
        public PendingConnectionViewModel PendingConnection { get; }

        /// <summary>
        /// The workflow tags
        /// </summary>
        public ObservableCollection<string> Tags { get; set; }

        /// <summary>
        /// Gets the loaded <see cref="MonitoringPackageInformation"/>
        /// </summary>
        public ObservableCollection<ManagedWorkflowPackageInformation> Packages { get; set; }

        /// <summary>
        /// Gets all folders containing custom assemblies to load
        /// </summary>
        public List<string> AssemblyFolders { get; set; }

        /// <summary>
        /// Gets the recently opened workflow file paths
        /// </summary>
        public ObservableCollection<string> RecentFiles { get; }

        /// <summary>
        /// Name/value inputs injected into the workflow context when running
        /// </summary>
        public ObservableCollection<WorkflowContextEntryViewModel> ContextInputs { get; }

        /// <summary>
        /// Hierarchical view of the workflow context after (or during) a run
        /// </summary>
        public ObservableCollection<WorkflowContextNodeViewModel> ContextResultTree { get; }

        private string _contextResultsSource;
        public string ContextResultsSource
        {
            get => _contextResultsSource;
            set => SetField(ref _contextResultsSource, value);
        }

        /// <summary>
        /// Requests the view to measure the rendered node sizes so that layout and
        /// connection anchors can use real dimensions. The view wires this up.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public System.Action RequestMeasureNodeSizes { get; set; }

        #endregion

        #region Properties

        private string _statusText;
        public string StatusText
        {
            get => _statusText;
            set => SetField(ref _statusText, value);
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set => SetField(ref _isBusy, value);
        }

        /// <summary>
        /// Gets the selected nodes
        /// </summary>
        public NodifyObservableCollection<NodeViewModelBase> SelectedNodes
        {
            get => _selectedNodes;
            set => SetField(ref _selectedNodes, value);
        }

        /// <summary>
        /// Gets the selected task node
        /// </summary>
        public NodeViewModelBase SelectedNode
        {
            get => _selectedNode;
            set
            {
                if (SetField(ref _selectedNode, value))
                {
                    ShowSelectedNodeSnapshotIfRunning();
                }
            }
        }

        /// <summary>
        /// Gets the mouse position within the editor
        /// </summary>
        public Point MousePosition
        {
            get => _mousePosition;
            set => SetField(ref _mousePosition, value);
        }

        /// <summary>
        /// Gets the current editor title
        /// </summary>
        public string Title
        {
            get => _title;
            set => SetField(ref _title, value);
        }

        /// <summary>
        /// Gets whether a workflow is running or not
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            set => SetField(ref _isRunning, value);
        }

        /// <summary>
        /// Gets whether the workflow was stopped by the user or not
        /// </summary>
        public bool IsStopped
        {
            get => _isStopped;
            set => SetField(ref _isStopped, value);
        }

        /// <summary>
        /// Gets and sets whether the connections should use their potential circuit rendering instead of linear drawing
        /// </summary>
        public bool UseCircuitConnections
        {
            get => _useCircuitConnections;
            set => SetField(ref _useCircuitConnections, value);
        }

        private NodeAlignment _layoutAlignment = NodeAlignment.Right;

        /// <summary>
        /// Gets and sets the alignment the nodes of a piece of generated code are placed in
        /// </summary>
        public NodeAlignment LayoutAlignment
        {
            get => _layoutAlignment;
            set
            {
                if (SetField(ref _layoutAlignment, value))
                {
                    OnPropertyChanged(nameof(LayoutAlignmentLabel));
                }
            }
        }

        /// <summary>
        /// Gets a nicely formatted label for <see cref="LayoutAlignment"/>
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string LayoutAlignmentLabel => LayoutAlignment switch
        {
            NodeAlignment.Left => "Align ◁",
            NodeAlignment.Center => "Align ◇",
            NodeAlignment.Right => "Align ▷",
            _ => "Align",
        };

        /// <summary>
        /// Gets all <see cref="WorkflowTaskEventArgs"/>
        /// </summary>
        public ObservableCollection<WorkflowTaskEventArgs> Events
        {
            get => _events;
            set => SetField(ref _events, value);
        }

        /// <summary>
        /// Gets the filename of the loaded workflow configuration
        /// </summary>
        public string FileName
        {
            get => _fileName;
            set => SetField(ref _fileName, value);
        }

        /// <summary>
        /// Gets the host currently hosting the loaded workflow, if any
        /// </summary>
        public HostedWorkflowSource HostedSource
        {
            get => _hostedSource;
            private set
            {
                if (SetField(ref _hostedSource, value))
                {
                    UpdateTitle();
                }
            }
        }

        /// <summary>
        /// Marks this editor as being bound to a hosted workflow
        /// </summary>
        public void SetHostedSource(IWorkflowHostController host, HostedWorkflowInfo workflow)
        {
            // Both arguments are required for a binding. If either is null, the binding is
            // cleared.
            HostedSource = host != null && workflow != null
                ? new HostedWorkflowSource(host, workflow)
                : null;
        }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to save the workflow
        /// </summary>
        public INodifyCommand SaveWorkflowCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to save the workflow to an explicit path
        /// </summary>
        public INodifyCommand SaveAsWorkflowCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to load a workflow
        /// </summary>
        public INodifyCommand LoadWorkflowCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to stop the current workflow
        /// </summary>
        public INodifyCommand StopWorkflowCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to start the workflow
        /// </summary>
        public INodifyCommand StartWorkflowCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to start the workflow in ui context
        /// </summary>
        public INodifyCommand StartUiContextWorkflowCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to copy selected nodes
        /// </summary>
        public INodifyCommand CopyCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to cut selected nodes
        /// </summary>
        public INodifyCommand CutCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to paste selected nodes
        /// </summary>
        public INodifyCommand PasteCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to create new workflow
        /// </summary>
        public INodifyCommand CreateNewCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to create node group
        /// </summary>
        public INodifyCommand GroupNodesCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to open task chooser
        /// </summary>
        public INodifyCommand OpenTaskListCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to toggle debug state
        /// </summary>
        public INodifyCommand ToggleDebugCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to create prefab
        /// </summary>
        public INodifyCommand CreatePrefabCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to delete the currently selected nodes
        /// </summary>
        public INodifyCommand DeleteSelectionCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to arrange nodes top-down
        /// </summary>
        public INodifyCommand AutoLayoutTopDownCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to arrange nodes left to right
        /// </summary>
        public INodifyCommand AutoLayoutLeftRightCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to arrange nodes in the best fitting direction
        /// </summary>
        public INodifyCommand AutoLayoutSmartCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to fit the whole graph into the visible canvas area
        /// </summary>
        public INodifyCommand FitToViewCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to cycle the alignment of generated nodes
        /// </summary>
        public INodifyCommand CycleAlignmentCommand { get; }

        /// <summary>
        /// Gets the <see cref="System.Windows.Input.ICommand"/> to disconnect a connector
        /// </summary>
        public System.Windows.Input.ICommand DisconnectConnectorCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to load a recently opened workflow file
        /// </summary>
        public INodifyCommand LoadRecentFileCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to validate the current workflow without executing it
        /// </summary>
        public INodifyCommand ValidateWorkflowCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to start the workflow skipping validation
        /// </summary>
        public INodifyCommand StartWorkflowSkipValidationCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to add a new context input
        /// </summary>
        public INodifyCommand AddContextInputCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to clear all context inputs
        /// </summary>
        public INodifyCommand ClearContextInputsCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to copy the context results to the clipboard
        /// </summary>
        public INodifyCommand CopyContextResultsCommand { get; }

        /// <summary>
        /// Gets the <see cref="INodifyCommand"/> to clear the context results
        /// </summary>
        public INodifyCommand ClearContextResultsCommand { get; }

        #endregion

        public EditorViewModel(ILoggerFactory loggerFactory, IServiceProvider serviceProvider, IProjectContainerService compilerService, IAssemblyLoaderService assemblyLoaderService)
        {
            _loggerFactory = loggerFactory;
            _serviceProvider = serviceProvider;
            _compilerService = compilerService;
            _assemblyLoaderService = assemblyLoaderService;
            _logger = loggerFactory.CreateLogger<EditorViewModel>();
            _runtime = new EditorWorkflowRuntime(loggerFactory);
            _runtime.TaskEventRaised += EditorViewModelOnTaskEventRaised;
            _recentFilesService = new RecentFilesService();
            _baseTitle = "JALVIVEX Workflows";
            _events = new ObservableCollection<WorkflowTaskEventArgs>();
            _selectedNodes = new NodifyObservableCollection<NodeViewModelBase>();

            AvailableTriggers = new ObservableCollection<TriggerNodeViewModel>();
            AvailableTasks = new ObservableCollection<TaskNodeViewModel>();
            Nodes = new ObservableCollection<NodeViewModelBase>();
            Connections = new ObservableCollection<ConnectionViewModel>();
            Tags = new ObservableCollection<string>();
            AssemblyFolders = new List<string>();
            RecentFiles = new ObservableCollection<string>();
            ContextInputs = new ObservableCollection<WorkflowContextEntryViewModel>();
            ContextResultTree = new ObservableCollection<WorkflowContextNodeViewModel>();
            OperationsMenu = new OperationsMenuViewModel(this);
            PendingConnection = new PendingConnectionViewModel(this);

            SaveWorkflowCommand = new DelegateCommand(SaveWorkFlow);
            SaveAsWorkflowCommand = new DelegateCommand(SaveAsWorkflow);
            LoadWorkflowCommand = new DelegateCommand(LoadWorkflow);
            StopWorkflowCommand = new DelegateCommand(HandleStopRequest);
            StartWorkflowCommand = new DelegateCommand(ExecuteStartWorkflow);
            StartUiContextWorkflowCommand = new DelegateCommand(ExecuteStartUiContextWorkflow);
            CopyCommand = new DelegateCommand(ExecuteCopy);
            CutCommand = new DelegateCommand(ExecuteCut);
            PasteCommand = new DelegateCommand(ExecutePaste);
            CreateNewCommand = new DelegateCommand(ExecuteCreateNew);
            GroupNodesCommand = new DelegateCommand(GroupNodes);
            OpenTaskListCommand = new DelegateCommand(OpenTaskList);
            ToggleDebugCommand = new DelegateCommand(ToggleDebug);
            DeleteSelectionCommand = new DelegateCommand(DeleteSelection);
            AutoLayoutTopDownCommand = new DelegateCommand(AutoLayoutTopDown);
            AutoLayoutLeftRightCommand = new DelegateCommand(AutoLayoutLeftToRight);
            AutoLayoutSmartCommand = new DelegateCommand(AutoLayoutSmart);
            FitToViewCommand = new DelegateCommand(RequestFitToView);
            CycleAlignmentCommand = new DelegateCommand(CycleAlignment);
            DisconnectConnectorCommand = new DelegateCommand<ConnectorViewModel>(DisconnectConnector);
            LoadRecentFileCommand = new DelegateCommand<string>(LoadRecentFile);
            ValidateWorkflowCommand = new DelegateCommand(ExecuteValidateWorkflow);
            StartWorkflowSkipValidationCommand = new DelegateCommand(ExecuteStartWorkflowSkipValidation);
            AddContextInputCommand = new DelegateCommand(AddContextInput);
            ClearContextInputsCommand = new DelegateCommand(ClearContextInputs);
            CopyContextResultsCommand = new DelegateCommand(CopyContextResults);
            ClearContextResultsCommand = new DelegateCommand(ClearContextResults);

            LoadRecentFilesList();
            CreateNewWorkflow(dontAsk: true);
        }

        private void HandleStopRequest()
        {
            // Stopping is moved to the thread pool so the caller does not wait for the runtime to
            // stop.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                StopWorkflowAsync().ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Attempts to start the workflow locally inside the current editing session.
        /// </summary>
        /// <param name="message">A message describing the result of the request.</param>
        /// <returns><see langword="true"/> when the workflow was started; otherwise <see langword="false"/>.</returns>
        public bool TryStartWorkflowLocally(out string message)
        {
            // This goes through the same validation as the start command, so it refuses to start
            // an invalid graph.
            if (_runtime.IsExecuting)
            {
                message = "The workflow is already running.";
                return false;
            }

            if (!ValidateWorkflow())
            {
                message = "The workflow was not started because it has validation errors.";
                return false;
            }

            StartWorkflow();
            message = "The workflow was started locally.";
            return true;
        }

        /// <summary>
        /// Attempts to stop a workflow that was started through this editor.
        /// </summary>
        /// <returns><see langword="true"/> when a running workflow was stopped; otherwise <see langword="false"/>.</returns>
        public async Task<bool> TryStopWorkflowLocallyAsync()
        {
            if (!_runtime.IsExecuting)
            {
                return false;
            }

            await StopWorkflowAsync().ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Gets whether this editor was started locally and is currently still executing it.
        /// </summary>
        public bool IsExecutingLocally => _runtime.IsExecuting;

        public void CreateNewWorkflow(bool dontAsk)
        {
            if (!dontAsk
             && MessageBox.Show("Do you want to create a new workflow?", "Create new workflow", MessageBoxButton.YesNo, MessageBoxImage.Question) is MessageBoxResult.No)
            {
                return;
            }

            // FileName and the host binding are cleared before the new workflow is created, so the
            // first save asks for a file.
            FileName = null;
            HostedSource = null;
            var workflow = _runtime.Create();
            Packages = new ObservableCollection<ManagedWorkflowPackageInformation>();
            Nodes.Clear();
            Connections.Clear();

            // start node
            var startNode = new StartNodeViewModel
            {
                Location = new(400, 100)
            };
            // The start node gets its connectors before the default trigger is wired to its first
            // input.
            startNode.InitializeConnections();
            startNode.SetTaskType(typeof(StartTask));
            // The start node shares the new workflow's root task instance.
            startNode.TaskInstance = workflow.Task;
            Nodes.Add(startNode);

            AddDefaultTrigger(startNode);

            FocusNode(startNode);

            UpdateTitle();
            CreateAvailableTasksAndTriggers();

            // Nodes are on screen now; wait until their real sizes have been measured so the
            // view can fit the graph into the visible canvas area of the Nodify viewport.
            RequestFitToView();
        }

        /// <summary>
        /// Asks the view to fit the whole graph into the visible canvas area once pending
        /// size measurements have completed. Called after every programmatic graph change.
        /// </summary>
        public void RequestFitToView()
        {
            FitToViewRequested?.Invoke(this, System.EventArgs.Empty);
        }

        private void AddDefaultTrigger(StartNodeViewModel startNode)
        {
            try
            {
                var triggerVm = CreateTriggerNodeViewModel(typeof(OneTimeTrigger));
                // The trigger is placed left of the start node, with a 120-unit gap between the
                // trigger's right edge and the start node.
                triggerVm.Location = new Point(startNode.Location.X - triggerVm.NodeWidth - 120, startNode.Location.Y);
                Nodes.Add(triggerVm);

                var outputConnector = triggerVm.Output.FirstOrDefault();
                var inputConnector = startNode.Input.FirstOrDefault();
                if (outputConnector is not null && inputConnector is not null)
                {
                    Connect(outputConnector, inputConnector);
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Unable to add the default OneTime trigger to the new workflow");
            }
        }

        private void FocusNode(NodeViewModelBase node)
        {
            foreach (var n in Nodes)
            {
                // Selection is set on every node so exactly one node ends up selected.
                n.IsSelected = n == node;
            }

            SelectedNodes.Clear();
            SelectedNodes.Add(node);
            SelectedNode = node;
        }

        private void LoadWorkflow()
        {
            try
            {
                OpenFileDialog openFileDialog = new()
                {
                    Filter = "JALVIVEX Workflow (*.awf;*.awfc)|*.awf;*.awfc|JALVIVEX Workflow Project (*.awf)|*.awf|JALVIVEX Compiled Workflow (*.awfc)|*.awfc|All Files (*.*)|*.*",
                    FilterIndex = 0,
                    RestoreDirectory = true
                };
                // Cancelling the dialog leaves FileName, the binding and the graph unchanged.
                if (openFileDialog.ShowDialog() != true) return;

                string fileName = openFileDialog.FileName;
                FileName = fileName;
                HostedSource = null;
                // OpenWorkflow is async void and is not awaited, so the file is added to the
                // recent files before loading finishes. Load errors are logged inside it and are
                // not caught here.
                OpenWorkflow(File.ReadAllBytes(fileName));

                AddToRecentFiles(fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading workflow file");
                MessageBox.Show($"Failed to load workflow file: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resets the busy indicator back to its idle state.
        /// </summary>
        public void ResetBusyState()
        {
            StatusText = "Ready";
            IsBusy = false;
        }

        /// <summary>
        /// Puts the busy indicator into its loading state with a descriptive status text.
        /// </summary>
        public void SetBusyState(string statusText)
        {
            StatusText = statusText;
            IsBusy = true;
        }

        /// <summary>
        /// Opens a workflow data byte array.
        /// This can be fired from outside.
        /// </summary>
        public async void OpenWorkflow(byte[] data, bool isRetry = false)
        {
            try
            {
                await OpenWorkflowAsync(data, isRetry);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled error during workflow load");
            }
        }

        internal async Task OpenWorkflowAsync(byte[] data, bool isRetry = false)
        {
            _logger.LogDebug("Loading workflow...");

            // Stop any previously running workflow of this editor before
            // replacing the underlying IWorkflow below.
            await _runtime.StopIfRequiredAsync(_logger);

            // A blank workflow is created first, so the editor holds a valid current workflow even
            // if loading fails below.
            var workflow = _runtime.Create();
            UpdateTitle();

            try
            {
                SetBusyState("Loading workflow...");

                ProjectDataContainer container = null;
                Exception loadException = null;
                // Both steps run off the UI thread so the busy screen keeps animating. A failure
                // to prepare the app domain is only logged, while a failure to load the container
                // triggers the retry path.
                await Task.Run(() =>
                {
                    try
                    {
                        _compilerService.PrepareAppDomain(data);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("Error preparing the app domain: {ErrorMessage}", ex.Message);
                    }

                    try
                    {
                        container = _compilerService.LoadProjectContainer(data);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Deserialization failed");
                        loadException = ex;
                    }
                });

                if (loadException is not null)
                {
                    // Only the first attempt retries. The retry passes isRetry: true, so a second
                    // failure ends in the error path instead of recursing.
                    if (!isRetry)
                    {
                        _logger.LogInformation("Attempting to auto-load missing assemblies and retry...");
                        if (await TryAutoLoadAssembliesAndRetryAsync(data))
                        {
                            // On a successful retry, the nested call has already applied the
                            // workflow. This attempt then stops without touching the graph.
                            return;
                        }
                    }

                    _logger.LogError(loadException, "Unable to load the workflow project");
                    // An empty FileName marks the editor as not bound to a file, so the next save
                    // asks for a destination.
                    FileName = string.Empty;
                    return;
                }

                if (container is null)
                {
                    FileName = string.Empty;
                    return;
                }

                // A container without an id gets a new Guid. Saving therefore writes a non-empty
                // id.
                workflow = _runtime.Create(container.Name, container.WorkflowId == Guid.Empty ? Guid.NewGuid() : container.WorkflowId, container.TriggerStrategy, container.Tags);
                Packages = new ObservableCollection<ManagedWorkflowPackageInformation>(container.Packages);
                Tags = new ObservableCollection<string>(container.Tags);

                SetBusyState("Setting up...");
                try
                {
                    // Load fills Nodes and Connections and loads assemblies, which is why a
                    // failure here is treated as missing assemblies.
                    _compilerService.Load(container, workflow, Nodes, Connections); // this will load assemblies (!)
                }
                catch (Exception ex) when (!isRetry)
                {
                    _logger.LogWarning(ex, "Error setting up workflow, attempting to auto-load assemblies and retry...");
                    if (await TryAutoLoadAssembliesAndRetryAsync(data))
                    {
                        return;
                    }

                    // If assemblies could not be auto-loaded, the original exception is rethrown
                    // to the outer catch.
                    throw;
                }
                // The catalog is rebuilt after Load, because Load may have brought in new task
                // assemblies.
                await CreateAvailableTasksAndTriggersAsync();
                _serviceProvider.GetService<MainViewModel>()?.ProjectExplorerViewModel?.UpdateVirtualFileSystems();

                var resultNode = Nodes.FirstOrDefault(x => x?.GetType() == typeof(StartNodeViewModel));
                if (resultNode is not null)
                {
                    SelectedNode = resultNode;
                    resultNode.IsSelected = true;
                }

                // Reconstructed containers have no trusted positions, so they are auto-arranged
                // before fitting to view.
                if (container.IsReconstructed)
                {
                    RunAutoLayout();
                }

                RequestFitToView();

                _logger.LogDebug("Workflow loaded from {FileName}", FileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading workflow");
                FileName = string.Empty;
            }
            finally
            {
                // Every path through this method resets the busy state, including the early
                // returns after a retry.
                ResetBusyState();
            }
        }

        /// <summary>
        /// Tries to load missing assemblies from the workflow directory and retries loading.
        /// </summary>
        private async Task<bool> TryAutoLoadAssembliesAndRetryAsync(byte[] data)
        {
            SetBusyState("Loading missing assemblies...");
            
            if (!await TryAutoLoadAssembliesAsync())
            {
                return false;
            }

            // Retry loading the workflow
            await OpenWorkflowAsync(data, isRetry: true);
            return true;
        }

        /// <summary>
        /// Automatically loads assemblies from the workflow directory.
        /// </summary>
        private async Task<bool> TryAutoLoadAssembliesAsync()
        {
            // Auto-loading needs a file path, because it scans the workflow's own directory.
            // Workflows without a FileName, such as hosted ones, never retry.
            if (string.IsNullOrWhiteSpace(FileName))
            {
                return false;
            }

            var workflowDirectory = Path.GetDirectoryName(FileName);
            if (string.IsNullOrEmpty(workflowDirectory) || !Directory.Exists(workflowDirectory))
            {
                return false;
            }

            _logger.LogInformation("Auto-loading assemblies from workflow directory: {Directory}", workflowDirectory);

            try
            {
                var mainViewModel = _serviceProvider.GetService<MainViewModel>();
                if (mainViewModel is not null)
                {
                    await mainViewModel.LoadAssembliesFromAsync(workflowDirectory);
                    // True means the load call returned, not that the missing assemblies were
                    // found. The retry then decides whether loading succeeds.
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to auto-load assemblies from {Directory}", workflowDirectory);
            }

            return false;
        }

        private void SaveWorkFlow()
        {
            // Hosted workflows are saved into their host instead of a file
            if (HostedSource is not null)
            {
                SaveToHost();
                return;
            }

            try
            {
                // When the dialog is cancelled, FileName stays empty. Nothing is written, but the
                // title is still refreshed.
                if (string.IsNullOrWhiteSpace(FileName))
                {
                    PickSaveFile();
                }

                if (!string.IsNullOrWhiteSpace(FileName))
                {
                    var workflow = _runtime.Current;
                    // Tags are taken from the current workflow at save time, so edits made on the
                    // workflow itself are persisted.
                    Tags = workflow?.Tags is not null
                        ? new ObservableCollection<string>(workflow.Tags)
                        : new ObservableCollection<string>();

                    // The extension chooses the format: .awfc writes a compiled container, and
                    // anything else writes a project container.
                    var data = IsCompiledContainerFileName(FileName)
                        ? _compilerService.BuildCompiledContainerData((Workflow)workflow, Nodes, Connections, Packages, Tags)
                        : _compilerService.BuildProjectContainerData((Workflow)workflow, Nodes, Connections, Packages, Tags);
                    File.WriteAllBytes(FileName, data);
                    _logger.LogInformation("Workflow saved to {FileName}", FileName);

                    AddToRecentFiles(FileName);
                }

                UpdateTitle();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving workflow");
                MessageBox.Show($"Error saving workflow: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Always asks for a destination, regardless of <see cref="FileName"/>.
        /// The workflow only loses its host binding when the user picks a different path,
        /// so saving a hosted workflow under its own name still writes back to its host.
        /// </summary>
        private void SaveAsWorkflow()
        {
            var previousFileName = FileName;
            if (!PickSaveFile())
            {
                return;
            }

            // Picking a different destination disassociates the workflow from its former host,
            // so the next save asks for a file instead of writing back to the host.
            if (HostedSource is not null
             && !string.Equals(previousFileName, FileName, StringComparison.OrdinalIgnoreCase)
             && !string.IsNullOrWhiteSpace(FileName))
            {
                HostedSource = null;
            }

            // SaveWorkFlow runs after the binding check. A kept binding therefore saves to the
            // host, and a removed one saves to the chosen file.
            SaveWorkFlow();
        }

        /// <summary>
        /// Writes the current workflow back into its source host.
        /// </summary>
        private void SaveToHost()
        {
            var source = HostedSource;
            var service = _serviceProvider.GetService<WorkflowHostViewModel>();
            if (source is null || service is null)
            {
                return;
            }

            // The wording depends on whether the hosted workflow is active. The write itself is
            // the same in both cases.
            var confirmation = MessageBox.Show(
                source.Workflow.IsActive
                    ? $"Save '{source.Workflow.Name}' back to host '{source.Host.Name}'?{Environment.NewLine}{Environment.NewLine}The workflow is currently running. It will be stopped, updated and restarted."
                    : $"Save '{source.Workflow.Name}' back to host '{source.Host.Name}'?{Environment.NewLine}{Environment.NewLine}The hosted content will be replaced.",
                "Save to host",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirmation is not MessageBoxResult.Yes)
            {
                return;
            }

            // The call is not awaited. Progress and failures surface through the host view model's
            // own state.
            service.UpdateAsync(source.Host, source.Workflow); // fire & forget with realtime state updated
        }

        private bool PickSaveFile()
        {
            SaveFileDialog saveFileDialog = new()
            {
                Filter = "JALVIVEX Workflow Project (*.awf)|*.awf|JALVIVEX Compiled Workflow (*.awfc)|*.awfc|All Files (*.*)|*.*",
                FilterIndex = IsCompiledContainerFileName(FileName) ? 2 : 1,
                RestoreDirectory = true
            };

            var picked = saveFileDialog.ShowDialog() == true;
            if (picked)
            {
                FileName = saveFileDialog.FileName;
            }

            return picked;
        }

        /// <summary>
        /// Only the extension counts, compared case-insensitively, so "FLOW.AWFC" is compiled and
        /// "flow.awfc.bak" is not.
        /// </summary>
        private static bool IsCompiledContainerFileName(string fileName)
        {
            return !string.IsNullOrWhiteSpace(fileName)
                && string.Equals(Path.GetExtension(fileName), ".awfc", StringComparison.OrdinalIgnoreCase);
        }

        private void UpdateTitle()
        {
            // A hosted binding takes precedence over FileName in the title.
            if (HostedSource is not null)
            {
                Title = $"{_baseTitle} - [{HostedSource.Host.Name}: {HostedSource.Workflow.Name}]";
                return;
            }

            Title = _baseTitle + (string.IsNullOrWhiteSpace(FileName) ? string.Empty : " - [" + FileName + "]");
        }

        private void LoadRecentFile(string filePath)
        {
            try
            {
                // A missing file is reported as a warning and leaves the current workflow and its
                // binding untouched.
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    MessageBox.Show($"File not found: {filePath}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                FileName = filePath;
                // The host binding is cleared before opening, so a file loaded from disk never
                // saves back to a host.
                HostedSource = null;
                OpenWorkflow(File.ReadAllBytes(filePath));
                AddToRecentFiles(filePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading recent workflow file {FilePath}", filePath);
                MessageBox.Show($"Failed to load workflow file: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AddToRecentFiles(string filePath)
        {
            var files = _recentFilesService.AddAndSave(filePath);
            RefreshRecentFiles(files);
        }

        private void LoadRecentFilesList()
        {
            var files = _recentFilesService.Load();
            RefreshRecentFiles(files);
        }

        private void RefreshRecentFiles(List<string> files)
        {
            RecentFiles.Clear();
            foreach (var file in files)
            {
                RecentFiles.Add(file);
            }
        }

        private void StartWorkflow(bool uiContext = false, bool skipValidation = false)
        {
            // A second start while the runtime is executing is ignored silently.
            if (_runtime.IsExecuting)
            {
                return;
            }

            // Validation runs unless skipped. On failure nothing is compiled or queued, and the
            // nodes keep their highlighted errors.
            if (!skipValidation && !ValidateWorkflow())
            {
                _logger.LogWarning("Workflow start aborted due to validation errors. Use Ctrl+F5 to start without validation.");
                return;
            }

            // PrepareExecution runs on the calling thread before queuing, because it clears Events
            // and compiles Nodes and Connections, which the UI owns.
            var workflow = PrepareExecution();
            // Execution is queued on the thread pool, so the command returns immediately.
            // Completion and failures are handled inside ExecuteWorkflowInternallyAsync.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                ExecuteWorkflowInternallyAsync(workflow, uiContext).ConfigureAwait(false);
            });
        }

        private async Task ExecuteWorkflowInternallyAsync(IWorkflow workflow, bool uiContext)
        {
            try
            {
                var data = CreateExecutionInput(workflow);

                _logger.LogInformation("Workflow execution started");
                // Running is marked before the start call. The StartTaskStarted event marks it
                // again, so the flags hold even if the event arrives first.
                MarkRunning();

                IWorkflowDataContext result;
                if (uiContext)
                {
                    // Dispatcher.InvokeAsync returns an operation whose result is itself the start
                    // task. The first await gets that task and the second waits for the workflow
                    // to finish, while execution starts on the UI thread.
                    result = await await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        return _runtime.StartAsync(data, _logger);
                    });
                }
                else
                {
                    // Outside the UI context the run continues on the thread pool, so everything
                    // touched afterwards has to marshal to the dispatcher itself.
                    result = await _runtime.StartAsync(data, _logger).ConfigureAwait(false);
                }

                // Make the resulting context available for inspection in the editor
                CaptureContextResults(result, source: "Final workflow context (after run)");

                _logger.LogInformation("Workflow execution completed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during workflow execution");
            }
            finally
            {
                // The finally block resets IsRunning and the busy state even when the run threw,
                // so the UI never stays in the running state.
                MarkStopped();
            }
        }

        /// <summary>
        /// Each run gets a fresh context. The service provider is stored under the full name of
        /// IServiceProvider, and the user inputs are applied on top.
        /// </summary>
        private IWorkflowDataContext CreateExecutionInput(IWorkflow workflow)
        {
            // Guid.Empty is passed unchanged as the second argument of WorkflowDataContext.Create.
            var data = WorkflowDataContext.Create(workflow, Guid.Empty);
            data.Set(_serviceProvider, typeof(IServiceProvider).FullName);

            // Inject user-defined context inputs
            ApplyContextInputs(data);

            return data;
        }

        private Task StopWorkflowAsync()
        {
            _logger.LogInformation("Workflow execution stop requested");
            return _runtime.StopAsync(_logger);
        }

        private IWorkflow PrepareExecution()
        {
            Events.Clear();
            // The runtime workflow is rebuilt and then compiled from the current graph, so each
            // run uses the graph as it is at start time. Events are cleared first so the log shows
            // only this run.
            var workflow = _runtime.Rebuild();
            CompileInto(workflow);
            return workflow;
        }

        private void EditorViewModelOnTaskEventRaised(object sender, WorkflowTaskEventArgs e)
        {
            // Without an application dispatcher the event is dropped entirely, including the
            // running-state and snapshot handling below.
            if (Application.Current?.Dispatcher is null)
            {
                return;
            }

            // Events is an ObservableCollection bound to the UI, so additions are posted to the
            // dispatcher at Background priority instead of being made on the raising thread.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Events.Add(e);
            }, DispatcherPriority.Background);

            // These checks run on the thread that raised the event. Only the work that touches the
            // UI is marshalled.
            if (e.EventId == WorkflowTaskEventIds.StartTaskStarted)
            {
                MarkRunning();
            }
            else if (e.EventId == WorkflowTaskEventIds.DebuggerBreakpointHit)
            {
                ShowLiveContextForEventTask(e, "Live context at breakpoint");
            }
            else if (e.EventId == WorkflowTaskEventIds.ExecutionErrorOccured)
            {
                ShowLiveContextForEventTask(e, "Live context at error");
            }
        }

        private void ShowLiveContextForEventTask(WorkflowTaskEventArgs e, string source)
        {
            var task = e.Task;
            if (task is null)
            {
                return;
            }

            // The exception message is appended only for error events. Breakpoint events carry
            // just the task name.
            var description = e.Exception is not null
                ? $"{source} in '{task.Name}': {e.Exception.Message}"
                : $"{source} in '{task.Name}'";

            // Node lookup and selection happen on the dispatcher because Nodes and SelectedNode
            // are bound to the view.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var node = FindNodeForTask(task);
                if (node is not null)
                {
                    SelectedNode = node;
                }
                ShowTaskSnapshot(task, description);
            }, DispatcherPriority.Background);
        }

        private void MarkRunning()
        {
            IsRunning = true;
            IsStopped = false;
            SetBusyState("Running workflow...");
        }

        private void MarkStopped()
        {
            IsStopped = true;
            IsRunning = false;
            ResetBusyState();
        }

        private void AddContextInput()
        {
            ContextInputs.Add(new WorkflowContextEntryViewModel(string.Empty, string.Empty));
        }

        /// <summary>
        /// Copies all user defined inputs into the execution context.
        /// </summary>
        private void ApplyContextInputs(IWorkflowDataContext context)
        {
            foreach (var entry in ContextInputs)
            {
                // Entries with a blank key are skipped. Duplicate keys are assigned in list order,
                // so the last entry wins.
                if (string.IsNullOrWhiteSpace(entry.Key))
                {
                    continue;
                }

                context[entry.Key] = ConvertInputValue(entry.Value);
            }
        }

        /// <summary>
        /// Converts a user entered string into the most fitting primitive type.
        /// </summary>
        private static object ConvertInputValue(string value)
        {
            // Null becomes an empty string. Any other text is tried as bool, then long, then
            // double, each with invariant culture.
            if (value is null)
            {
                return string.Empty;
            }

            // The order decides the type. "true" becomes a bool and "42" a long, not a double.
            // "3.5" and "1e3" become doubles, the latter 1000. "abc" stays a string.
            if (bool.TryParse(value, out var boolean))
            {
                return boolean;
            }

            // Values outside the long range fail here and fall through to double. For example,
            // 99999999999999999999 becomes a double.
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
            {
                return integer;
            }

            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var floatingPoint))
            {
                return floatingPoint;
            }

            return value;
        }

        /// <summary>
        /// Replaces the displayed context snapshot with the given state of a workflow context.
        /// </summary>
        private void CaptureContextResults(IWorkflowDataContext result, string source = null)
        {
            var nodes = new List<WorkflowContextNodeViewModel>();
            if (result is not null)
            {
                try
                {
                    // A failing context enumeration keeps whatever entries were read before the
                    // exception, and the partial tree is still shown.
                    foreach (var entry in result.GetAll())
                    {
                        nodes.Add(WorkflowContextNodeViewModel.Create(entry.Key, entry.Value));
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to read the workflow context snapshot");
                }
            }

            // The tree is built off the UI thread. Only clearing and refilling the bound
            // collection runs in this action.
            Action replace = () =>
            {
                ContextResultsSource = source;
                ContextResultTree.Clear();
                foreach (var node in nodes)
                {
                    ContextResultTree.Add(node);
                }
            };

            var dispatcher = Application.Current?.Dispatcher;
            // When called from a worker thread, Invoke blocks until the UI has replaced the tree.
            // On the UI thread, or without a dispatcher, it runs inline.
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(replace);
            }
            else
            {
                replace();
            }
        }

        private void CopyContextResults()
        {
            // Nothing is placed on the clipboard when no results are shown.
            if (ContextResultTree.Count == 0)
            {
                return;
            }

            var builder = new StringBuilder();
            foreach (var node in ContextResultTree)
            {
                builder.Append(node.ToClipboardText());
            }

            try
            {
                // Clipboard access can throw when another process holds the clipboard, so the
                // failure is only logged.
                Clipboard.SetDataObject(builder.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to copy workflow context results to the clipboard");
            }
        }

        private NodeViewModelBase FindNodeForTask(IWorkflowTaskBase task)
        {
            if (task is null)
            {
                return null;
            }

            // Nodes are matched by reference to their task instance, so a task is found only in
            // the node holding that exact object.
            return Nodes.FirstOrDefault(n => ReferenceEquals(n.TaskInstance, task));
        }

        /// <summary>
        /// Captures the data context of a running task and shows it in the editor.
        /// </summary>
        private void ShowTaskSnapshot(IWorkflowTaskBase task, string source)
        {
            if (task is null)
            {
                return;
            }

            IWorkflowDataContext snapshot;
            try
            {
                // A snapshot failure is logged and leaves the previously shown context unchanged.
                snapshot = task.GetDataSnapShot();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to obtain the context snapshot for task {Task}", task.Name);
                return;
            }

            if (snapshot is null)
            {
                return;
            }

            CaptureContextResults(snapshot, source);
        }

        private void ShowSelectedNodeSnapshotIfRunning()
        {
            // Selecting a node shows its live context only while a run is active. Otherwise
            // selection leaves the results panel alone.
            if (!IsRunning)
            {
                return;
            }

            var task = _selectedNode?.TaskInstance;
            if (task is null)
            {
                return;
            }

            ShowTaskSnapshot(task, $"Live context of '{task.Name}'");
        }

        /// <summary>
        /// Creates all available tasks and triggers
        /// </summary>
        public void CreateAvailableTasksAndTriggers(IEnumerable<Assembly> assembliesToScan = null)
        {
            if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
            {
                // The enumerable is materialised before marshalling, so the UI thread scans the
                // same assemblies the caller saw. A lazy sequence could otherwise be enumerated on
                // the wrong thread.
                var assemblySnapshot = assembliesToScan?.ToList();
                // Invoke is synchronous, so the catalog has been replaced by the time this method
                // returns, even when called from a worker thread.
                dispatcher.Invoke(() => CreateAvailableTasksAndTriggers(assemblySnapshot));
                return;
            }

            try
            {
                // Bumping the version here makes any async scan still in flight stale, so it
                // cannot overwrite the catalog built by this synchronous call.
                Interlocked.Increment(ref _taskCatalogVersion);
                var assemblies = GetRelevantAssemblies(assembliesToScan);
                var (taskViewModels, triggerViewModels) = ScanAssembliesForTasks(assemblies);
                ApplyTaskCatalog(taskViewModels, triggerViewModels);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating available tasks and triggers");
            }
        }

        /// <summary>
        /// Walks the given assemblies for task and trigger types and builds their display view models.
        /// </summary>
        private (List<TaskNodeViewModel> TaskViewModels, List<TriggerNodeViewModel> TriggerViewModels) ScanAssembliesForTasks(IEnumerable<Assembly> assemblies)
        {
            var taskViewModels = new List<TaskNodeViewModel>();
            var triggerViewModels = new List<TriggerNodeViewModel>();

            foreach (var assembly in assemblies)
            {
                try
                {
                    foreach (var taskType in GetTaskTypes(assembly))
                    {
                        try
                        {
                            // Triggers derive from WorkflowTaskTriggerBase and are sorted out
                            // before the exclusion list, so a trigger type never reaches
                            // CreateTaskNodeViewModel.
                            if (taskType.IsSubclassOf(typeof(WorkflowTaskTriggerBase)))
                            {
                                triggerViewModels.Add(CreateTriggerNodeViewModel(taskType));
                                continue;
                            }

                            // These built-in types are structural nodes (start, empty, group) and
                            // are never offered in the task catalog.
                            if (taskType == typeof(StartTask) || taskType == typeof(NullTask) || taskType == typeof(EmptyTask) || taskType == typeof(NodeGroupTask))
                            {
                                continue;
                            }

                            var taskNodeViewModel = CreateTaskNodeViewModel(taskType);
                            // InitializeConnections runs before SetTaskType, matching the order
                            // used for the start node in CreateNewWorkflow.
                            taskNodeViewModel.InitializeConnections();
                            taskNodeViewModel.SetTaskType(taskType);
                            taskViewModels.Add(taskNodeViewModel);
                        }
                        catch (Exception ex)
                        {
                            // One failing type is logged and skipped, so the rest of the assembly
                            // still contributes tasks.
                            _logger.LogWarning(ex, "Failed to add task type {TaskTypeName}", taskType.Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error processing assembly {AssemblyName}", assembly.GetName().Name);
                }
            }

            return (taskViewModels, triggerViewModels);
        }

        /// <summary>
        /// Returns the task types of an assembly. Types of assemblies that failed to load
        /// completely are still used when available, and results are cached per assembly.
        /// </summary>
        private List<Type> GetTaskTypes(Assembly assembly)
        {
            // The cache key prefers the full assembly name. Two loads of the same identity
            // therefore share one entry, and the hash code is only the last resort.
            var key = assembly.FullName ?? assembly.GetName().Name ?? assembly.GetHashCode().ToString();
            if (_assemblyTypeCache.TryGetValue(key, out var cached))
            {
                // Cached entries stay until Dispose clears the dictionary. A type list computed
                // once for an assembly name is reused by every later scan.
                return cached;
            }

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                // ReflectionTypeLoadException still carries the types that did load, with null in
                // the failed slots. Filtering the nulls keeps a partially loadable assembly
                // usable.
                types = exception.Types.Where(t => t is not null).ToArray();
                _logger.LogWarning(
                    "Assembly {AssemblyName} could only be partially loaded ({LoadedCount} types, {FailedCount} failed): {Reason}",
                    assembly.GetName().Name,
                    types.Length,
                    exception.LoaderExceptions.Length,
                    exception.LoaderExceptions.FirstOrDefault()?.Message);
            }

            // Only concrete subclasses of WorkflowTaskBase are kept, so abstract task bases never
            // become catalog entries.
            var taskTypes = types
                .Where(x => x is not null && x.IsSubclassOf(typeof(WorkflowTaskBase)) && !x.IsAbstract)
                .ToList();

            _assemblyTypeCache[key] = taskTypes;
            return taskTypes;
        }

        /// <summary>
        /// Replaces the task and trigger catalog. An existing catalog is kept when
        /// the discovery returned no tasks at all.
        /// </summary>
        private void ApplyTaskCatalog(List<TaskNodeViewModel> tasks, List<TriggerNodeViewModel> triggers)
        {
            // An empty discovery result never wipes an existing catalog. If the catalog is also
            // empty, the empty result is applied, which leaves both lists empty.
            if (tasks.Count == 0 && AvailableTasks.Count > 0)
            {
                _logger.LogWarning("Task discovery returned no tasks; keeping the existing catalog with {Count} entries", AvailableTasks.Count);
                return;
            }

            AvailableTasks.Clear();
            foreach (var task in tasks)
            {
                AvailableTasks.Add(task);
            }

            // Triggers are replaced together with tasks, so both lists always come from the same
            // scan.
            AvailableTriggers.Clear();
            foreach (var trigger in triggers)
            {
                AvailableTriggers.Add(trigger);
            }

            _logger.LogDebug("Task catalog rebuilt: {TaskCount} tasks, {TriggerCount} triggers", tasks.Count, triggers.Count);
        }

        /// <summary>
        /// Async variant of CreateAvailableTasksAndTriggers: the reflection scan runs on a
        /// background thread and only the final catalog update touches the UI thread. Used when
        /// loading a workflow so the loading screen can keep animating while tasks are discovered.
        /// </summary>
        public async Task CreateAvailableTasksAndTriggersAsync(IEnumerable<Assembly> assembliesToScan = null)
        {
            try
            {
                // Each scan takes a version number. A scan started later, whether sync or async,
                // bumps the counter, and this result is then discarded in ApplyIfCurrent.
                var version = Interlocked.Increment(ref _taskCatalogVersion);
                var assemblySnapshot = assembliesToScan?.ToList();
                var (taskViewModels, triggerViewModels) = await Task.Run(() =>
                {
                    var assemblies = GetRelevantAssemblies(assemblySnapshot);
                    return ScanAssembliesForTasks(assemblies);
                });

                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is not null && !dispatcher.CheckAccess())
                {
                    await dispatcher.InvokeAsync(ApplyIfCurrent);
                }
                else
                {
                    ApplyIfCurrent();
                }

                void ApplyIfCurrent()
                {
                    // A newer scan completed meanwhile (e.g. Tasks were reloaded) - its catalog wins
                    if (Volatile.Read(ref _taskCatalogVersion) != version)
                    {
                        _logger.LogDebug("Discarding stale task catalog scan (version {Version})", version);
                        return;
                    }
                    ApplyTaskCatalog(taskViewModels, triggerViewModels);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating available tasks and triggers (async)");
            }
        }

        /// <summary>
        /// Gets relevant assemblies, excluding system and irrelevant assemblies
        /// </summary>
        private List<Assembly> GetRelevantAssemblies(IEnumerable<Assembly> additionalAssemblies)
        {
            // Start with AppDomain assemblies
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();

            // Add supplied custom assemblies
            if (additionalAssemblies is not null)
            {
                // Null entries in the supplied assemblies are dropped before filtering.
                assemblies.AddRange(additionalAssemblies.Where(x => x is not null));
            }

            // Filter out system assemblies
            var relevantAssemblies = AssemblyLoaderService.FilterIrrelevantAssemblies(
                assemblies.Where(x => x is not null)).ToList();

            // Add the core workflow assembly
            relevantAssemblies.Add(typeof(WorkflowTaskBase).Assembly);
            relevantAssemblies.Add(typeof(DebugOutputTask).Assembly);

            // Distinct removes the duplicates created when those assemblies were already in the
            // AppDomain list.
            return relevantAssemblies.Distinct().ToList();
        }

        private static TaskNodeViewModel CreateTaskNodeViewModel(Type taskType)
        {
            return NodeViewModelFactory.CreateTaskNodeViewModel(taskType);
        }

        private static TriggerNodeViewModel CreateTriggerNodeViewModel(Type taskType)
        {
            return NodeViewModelFactory.CreateTriggerNodeViewModel(taskType);
        }

        #region Task commands

        /// <summary>
        /// Adds the given operation to the editor
        /// </summary>
        /// <param name="operationInfoOperation"></param>
        public void AddTask(NodeViewModelBase operationInfoOperation)
        {
            Nodes.Add(operationInfoOperation);
            SelectedNode = operationInfoOperation;
        }

        /// <summary>
        /// Connects two connectors together.
        /// </summary>
        /// <param name="source">The first <see cref="ConnectorViewModel"/>.</param>
        /// <param name="target">The second <see cref="ConnectorViewModel"/>.</param>
        public void Connect(ConnectorViewModel source, ConnectorViewModel target)
        {
            // A null source performs only the cleanup of dead connections.
            if (source is null)
            {
                CleanupConnections();
                return;
            }

            // Two unconnected connectors are rejected when they have the same direction or belong
            // to the same node.
            if (target is not null && !target.IsConnected && !source.IsConnected)
            {
                if ((source.IsOutput && target.IsOutput) || (source.IsInput && target.IsInput))
                {
                    return;
                }

                if (source.Node == target.Node)
                {
                    return;
                }
            }

            // A connector that already has a connection is never connected again, so each
            // connector carries at most one connection.
            if (source.IsConnected
             || target?.IsConnected == true)
            {
                return;
            }

            // Make sure always the output connector is connected to the started task!
            if (source.IsInput && target.IsOutput)
            {
                Connections.Add(new(target, source));
            }
            else
            {
                Connections.Add(new(source, target));
            }

            source?.Node?.ConnectionUpdate();
            target?.Node?.ConnectionUpdate();

            // Cleanup runs after every connect, so connections whose ends were both released
            // disappear.
            CleanupConnections();
        }

        private void DisconnectConnector(ConnectorViewModel connector)
        {
            var connection = Connections.FirstOrDefault(x => x.Source == connector || x.Target == connector);
            Disconnect(connection);
        }

        /// <summary>
        /// Disconnects the given <see cref="ConnectionViewModel"/>.
        /// </summary>
        /// <param name="connection">The <see cref="ConnectionViewModel"/>.</param>
        public void Disconnect(ConnectionViewModel connection)
        {
            if (connection is null)
            {
                return;
            }

            // Both ends are released before removal, so the connectors can be reused immediately.
            if (connection.Source != null)
            {
                connection.Source.IsConnected = false;
            }

            if (connection.Target != null)
            {
                connection.Target.IsConnected = false;
            }

            Connections.Remove(connection);

            CleanupConnections();
        }

        /// <summary>
        /// Cleans up unused connections.
        /// </summary>
        public void CleanupConnections()
        {
            // The array snapshot allows removing while iterating.
            foreach (var connection in Connections.ToArray())
            {
                if (connection is null)
                {
                    continue;
                }
                
                // A connection is removed only when both ends report not connected. A connection
                // with a null end is never removed here.
                if (connection.Source?.IsConnected == false && connection.Target?.IsConnected == false)
                {
                    Connections.Remove(connection);
                }
            }
        }

        #endregion

        #region Copy & paste

        /// <summary>
        /// Copies the currently selected nodes into the system clipboard.
        /// </summary>
        private void CopySelection(bool performAsCutOperation = false)
        {
            // Get selected nodes
            var nodesToDelete = GetSelectedNodes();

            // Serialize for clipboard/JSON
            var serialized = SerializeSelection();
            if (serialized.json == null)
            {
                return;
            }

            // Set the copied nodes to clipboard
            Clipboard.SetText(serialized.json, TextDataFormat.Text);

            // Delete nodes
            if (performAsCutOperation)
            {
                DeleteNodes(nodesToDelete);
            }
        }

        /// <summary>
        /// Serializes the current selection into a new SelectionDataContainer (nodes + links).
        /// Increases node positions by 20 units to avoid direct overlaps.
        /// Returns (json, nodeArray) where json is null if nothing to serialize.
        /// </summary>
        public (string json, NodeViewModelBase[] nodes) SerializeSelection()
        {
            var nodes = GetSelectedNodes();
            if (nodes is null || !nodes.Any())
            {
                return (null, null);
            }

            // Create clone tasks
            var clonedNodes = new List<NodeViewModelBase>();
            var cloneSources = new List<NodeViewModelBase>();
            foreach (var node in nodes)
            {
                // The start node is never cloned, so a copy never duplicates the workflow entry
                // point.
                if (node is StartNodeViewModel)
                {
                    continue;
                }

                // Node types need a public parameterless constructor. Types without one are
                // skipped instead of failing the copy.
                if (Activator.CreateInstance(node.GetType()) is not NodeViewModelBase newNode)
                {
                    continue;
                }

                // Set node positions
                CopyBasicProperties(node, newNode);

                // Set task type and custom properties
                newNode.SetTaskType(node.TaskType);
                CopyTaskProperties(node, newNode);

                // Change node position
                newNode.Location = new Point(node.Location.X + 20, node.Location.Y + 20);
                // The selection moves from the originals to the clones.
                node.IsSelected = false;
                newNode.IsSelected = true;

                // Setup new connectors (no connections)
                SetupConnectors(newNode, node);

                clonedNodes.Add(newNode);
                // cloneSources and clonedNodes share indices. Connection records built from
                // original indices therefore address the cloned nodes as well.
                cloneSources.Add(node);
            }

            if (!clonedNodes.Any())
            {
                return (null, null);
            }

            var nodeArray = clonedNodes.ToArray();
            var container = new SelectionDataContainer
            {
                Nodes = clonedNodes,
                Connections = CollectSelectionConnections(cloneSources)
            };

            // Serialize the container with links and nodes (bindable)
            string json = JsonConvert.SerializeObject(container, Workflow.GetJsonSerializerSettings());

            return (json, nodeArray);
        }

        /// <summary>
        /// Collects all connections between the copied nodes, addressed by the index of
        /// their clone source (and therefore of the cloned node) plus the output/input
        /// index of their connector, so they can be restored when pasting.
        /// </summary>
        private List<SelectionConnection> CollectSelectionConnections(IList<NodeViewModelBase> originals)
        {
            var collected = new List<SelectionConnection>();
            foreach (var connection in Connections)
            {
                var sourceNode = connection?.Source?.Node;
                var targetNode = connection?.Target?.Node;
                if (sourceNode is null || targetNode is null)
                {
                    continue;
                }

                // Only connections with both ends inside the copied set are kept. Links to nodes
                // outside the selection are dropped.
                var sourceNodeIndex = originals.IndexOf(sourceNode);
                var targetNodeIndex = originals.IndexOf(targetNode);
                if (sourceNodeIndex < 0 || targetNodeIndex < 0)
                {
                    continue;
                }

                // Connectors are stored by their position in the Output and Input lists, so the
                // paste must rebuild connectors in the same order.
                var sourceOutputIndex = sourceNode.Output.IndexOf(connection.Source);
                var targetInputIndex = targetNode.Input.IndexOf(connection.Target);
                if (sourceOutputIndex < 0 || targetInputIndex < 0)
                {
                    continue;
                }

                collected.Add(new SelectionConnection
                {
                    SourceNodeIndex = sourceNodeIndex,
                    SourceOutputIndex = sourceOutputIndex,
                    TargetNodeIndex = targetNodeIndex,
                    TargetInputIndex = targetInputIndex
                });
            }

            return collected;
        }

        /// <summary>
        /// Copies simple public properties from source to target.
        /// </summary>
        private static void CopyBasicProperties(NodeViewModelBase source, NodeViewModelBase target)
        {
            // Get all properties that can be bound (simple types)
            var properties = source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            
            foreach (var prop in properties)
            {
                // Only value types and strings are copied. Reference-typed properties of the node
                // are left at their defaults.
                if (!prop.PropertyType.IsValueType && prop.PropertyType != typeof(string))
                {
                    continue; // Skip non-simple types
                }

                try
                {
                    var value = prop.GetValue(source);
                    prop.SetValue(target, value);
                }
                catch
                {
                    // Some properties might not be settable, ignore
                }
            }
        }

        /// <summary>
        /// Copies task-specific properties from source task instance to target.
        /// </summary>
        private static void CopyTaskProperties(NodeViewModelBase source, NodeViewModelBase target)
        {
            // Copy properties from the task instance
            var taskProperties = source.TaskType.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var prop in taskProperties)
            {
                // Collections pass this check and are assigned by reference, so the clone's task
                // shares the collection instance with the original.
                if (!prop.PropertyType.IsValueType && prop.PropertyType != typeof(string) && !prop.PropertyType.IsAssignableTo(typeof(IEnumerable)))
                {
                    continue; // Skip non-simple types
                }

                // Identity and run-state properties are skipped, so the clone gets its own values
                // for them.
                if (prop.Name is "InstanceIdentifier" or "Identifier" or "IsRunning" or "HasCompleted")
                {
                    continue; // Skip known reconstructed properties
                }

                try
                {
                    var value = prop.GetValue(source.TaskInstance);
                    // Read-only properties are read but never assigned.
                    if (prop.SetMethod is not null)
                    {
                        prop.SetValue(target.TaskInstance, value);
                    }
                }
                catch
                {
                    // Property might not be settable, ignore
                }
            }
        }

        /// <summary>
        /// Sets up connectors for a node based on the source node structure.
        /// </summary>
        private static void SetupConnectors(NodeViewModelBase target, NodeViewModelBase source)
        {
            // Ensure all connectors exist
            if (target.Input.Count <= 0 && source.Input.Count >= 0)
            {
                target.AddInput();
            }

            if (target.Output.Count <= 0 && source.Output.Count >= 0)
            {
                target.AddOutput();
            }

            // Clear connections (they don't come with cloning)
            target.Input.Clear();
            target.Output.Clear();
        }

        public NodeViewModelBase[] GetSelectedNodes() => Nodes.Where(x => x.IsSelected).ToArray();

        /// <summary>
        /// Pastes data previously serialized via <see cref="SerializeSelection"/> into the editor.
        /// If <paramref name="jsonData"/> is null the clipboard text is used. Duplicated nodes are
        /// positioned relative to the current mouse position.
        /// </summary>
        /// <param name="jsonData">The JSON data of the node container</param>
        public string PasteSelection(string jsonData = null)
        {
            try
            {
                // Get JSON data from parameter or clipboard
                if (jsonData is null)
                {
                    jsonData = Clipboard.GetText(TextDataFormat.Text);
                    if (string.IsNullOrEmpty(jsonData))
                    {
                        return null;
                    }
                }

                // Deserialize using Newtonsoft.Json
                var settings = Workflow.GetJsonSerializerSettings(new WorkflowJsonSerializationBinder(ProjectContainerService.GenerateLookupTypes()));

                NodeViewModelBase[] nodes;
                List<SelectionConnection> pasteConnections;
                // Text starting with '[' is the older format, which holds only an array of nodes,
                // so it pastes without connections.
                if (jsonData.TrimStart().StartsWith("["))
                {
                    // Legacy format: only the nodes were serialized, without any connections
                    nodes = JsonConvert.DeserializeObject<NodeViewModelBase[]>(jsonData, settings);
                    pasteConnections = new List<SelectionConnection>();
                }
                else
                {
                    var container = JsonConvert.DeserializeObject<SelectionDataContainer>(jsonData, settings);
                    nodes = container?.Nodes?.ToArray();
                    pasteConnections = container?.Connections ?? new List<SelectionConnection>();
                }

                // Empty or unreadable content pastes nothing, and null is returned as if the paste
                // succeeded.
                if (nodes is null || nodes.Length == 0)
                {
                    return null;
                }

                // Calculate bounding box of selected nodes
                double minX = nodes.Min(x => x.Location.X);
                double minY = nodes.Min(x => x.Location.Y);

                // Calculate offset so that paste aligns to mouse position
                double offsetX = MousePosition.X - minX;
                double offsetY = MousePosition.Y - minY;

                // Slots stay aligned with the serialized indices. A skipped start node leaves a
                // null slot, which the connection restore ignores.
                var pastedNodes = new NodeViewModelBase[nodes.Length];
                for (var i = 0; i < nodes.Length; i++)
                {
                    var node = nodes[i];
                    if (node.TaskInstance is StartTask)
                    {
                        continue; // skip StartNodeViewModelBase
                    }

                    // Connectors are created fresh, so the stored output and input indices resolve
                    // against new, unconnected connectors.
                    node.InitializeConnections();

                    // Change node position
                    node.Location = new Point(node.Location.X + offsetX, node.Location.Y + offsetY);
                    node.IsSelected = true;

                    Nodes.Add(node);
                    pastedNodes[i] = node;
                }

                RestoreSelectionConnections(pastedNodes, pasteConnections);

                return null; // Success
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to paste the task: {ErrorMessage}", ex.Message);
                return ex.Message; // Return error message on failure
            }
        }

        /// <summary>
        /// Re-creates the connections between nodes of a pasted selection. The pasted nodes
        /// are addressed by their index inside the deserialized selection container, the
        /// connectors by their output and input index.
        /// Connections are skipped when an endpoint or connector could not be resolved, or
        /// when a connector is already connected.
        /// </summary>
        private void RestoreSelectionConnections(NodeViewModelBase[] pastedNodes, IEnumerable<SelectionConnection> connections)
        {
            foreach (var record in connections)
            {
                if (record is null
                    || record.SourceNodeIndex < 0 || record.SourceNodeIndex >= pastedNodes.Length
                    || record.TargetNodeIndex < 0 || record.TargetNodeIndex >= pastedNodes.Length)
                {
                    continue;
                }

                var sourceNode = pastedNodes[record.SourceNodeIndex];
                var targetNode = pastedNodes[record.TargetNodeIndex];
                // Self-loops and records pointing past the rebuilt connectors are skipped.
                if (sourceNode is null || targetNode is null || sourceNode == targetNode
                    || record.SourceOutputIndex < 0 || record.SourceOutputIndex >= sourceNode.Output.Count
                    || record.TargetInputIndex < 0 || record.TargetInputIndex >= targetNode.Input.Count)
                {
                    continue;
                }

                var source = sourceNode.Output[record.SourceOutputIndex];
                var target = targetNode.Input[record.TargetInputIndex];
                // Each connector keeps at most one connection, as in Connect.
                if (source.IsConnected || target.IsConnected)
                {
                    continue;
                }

                Connections.Add(new ConnectionViewModel(source, target));
                sourceNode.ConnectionUpdate();
                targetNode.ConnectionUpdate();
            }
        }

        /// <summary>
        /// Pastes a JSON text and puts it into a group node.
        /// </summary>
        /// <param name="jsonData"></param>
        /// <param name="groupName"></param>
        public string PasteSelectionAsGroup(string jsonData, string groupName)
        {
            int startIndex = Nodes.Count;
            var result = PasteSelection(jsonData);

            // Only perform this action when pasting succeeds
            if (result is null)
            {
                // This relies on PasteSelection appending the new nodes at the end of Nodes.
                var addedNodes = Nodes.Skip(startIndex).ToList();

                int groupNodesAlreadyAdded = addedNodes.OfType<NodeGroupViewModel>().Count();
                // A group is created only for more than one node, and not when the paste already
                // brought exactly one group.
                if (addedNodes.Count > 1 && groupNodesAlreadyAdded != 1)
                {
                    var box = GetBoundingBox(addedNodes, padding: 50);

                    // Create new group & put nodes in it
                    Nodes.Add(new NodeGroupViewModel
                    {
                        Location = box.Location,
                        GroupSize = new Size(box.Width, box.Height),
                        TaskInstance = new NodeGroupTask { Name = groupName },
                        TaskType = typeof(NodeGroupTask)
                    });
                }
            }

            return result;
        }

        #endregion

        #region Normal commands

        /// <summary>
        /// Deletes selection and all connected connections
        /// </summary>
        private void DeleteSelection()
        {
            var selected = SelectedNodes.ToList();
            DeleteNodes(selected);
        }

        /// <summary>
        /// Deletes nodes and all connected connections
        /// </summary>
        /// <param name="selected"></param>
        public void DeleteNodes(IEnumerable<NodeViewModelBase> selected)
        {
            // Remove all selected nodes
            foreach (var taskNodeViewModelBase in selected)
            {
                // The start node is never deleted, even when selected.
                if (taskNodeViewModelBase is StartNodeViewModel)
                {
                    continue;
                }

                Nodes.Remove(taskNodeViewModelBase);

                foreach (var connector in taskNodeViewModelBase.Input)
                {
                    connector.IsConnected = false;
                }

                foreach (var connector in taskNodeViewModelBase.Output)
                {
                    connector.IsConnected = false;
                }

                // The array snapshot allows removing connections while scanning them.
                foreach (var connection in Connections.ToArray())
                {
                    if (connection.Source?.Node != taskNodeViewModelBase
                     && connection.Target?.Node != taskNodeViewModelBase)
                    {
                        continue;
                    }

                    if (connection.Source is not null)
                    {
                        connection.Source.IsConnected = false;
                    }

                    if (connection.Target is not null)
                    {
                        connection.Target.IsConnected = false;
                    }

                    Connections.Remove(connection);
                }
            }
        }

        public void GroupNodes()
        {
            // Get selected nodes
            var selectedNodes = SelectedNodes.ToList();
            // An empty selection creates no group.
            if (!selectedNodes.Any()) return;

            // Calculate bounding box of selected nodes
            var box = GetBoundingBox(selectedNodes, padding: 50);

            // Create new group & put nodes in it
            Nodes.Add(new NodeGroupViewModel
            {
                Location = box.Location,
                GroupSize = new Size(box.Width, box.Height),
                TaskInstance = new NodeGroupTask { Name = "Operation" },
                TaskType = typeof(NodeGroupTask)
            });
        }

        public static Rect GetBoundingBox(IEnumerable<NodeViewModelBase> nodes, double padding = 0, int gridCellSize = 15)
        {
            var nodeList = nodes.ToList();
            if (!nodeList.Any())
            {
                // An empty input returns Rect.Empty. Callers that pass it on get an empty group
                // geometry.
                return Rect.Empty;
            }

            double left = nodeList.Min(node => node.Location.X);
            double top = nodeList.Min(node => node.Location.Y);
            double right = nodeList.Max(node => node.Location.X + node.NodeWidth);
            double bottom = nodeList.Max(node => node.Location.Y + node.NodeHeight);

            // With padding 50, nodes spanning from (100, 100) to (300, 180) give a box of (50, 50)
            // sized 300 by 180.
            var box = new Rect(left - padding, top - padding, (right - left) + padding * 2, (bottom - top) + padding * 2);

            // snap to grid
            box.X = (int)(box.X / gridCellSize) * gridCellSize;
            box.Y = (int)(box.Y / gridCellSize) * gridCellSize;

            return box;
        }

        /// <summary>
        /// Opens the task chooser
        /// </summary>
        private void OpenTaskList()
        {
            OperationsMenu.OpenAt(MousePosition);
        }

        /// <summary>
        /// Finds nodes that are completely inside a group node and belong to it
        /// </summary>
        private Dictionary<NodeGroupViewModel, List<NodeViewModelBase>> GetGroupMembership()
        {
            var groups = Nodes.OfType<NodeGroupViewModel>().ToList();
            var membership = new Dictionary<NodeGroupViewModel, List<NodeViewModelBase>>();

            foreach (var group in groups)
            {
                var groupBounds = new Rect(group.Location, group.GroupSize);
                var members = new List<NodeViewModelBase>();

                foreach (var node in Nodes)
                {
                    // Groups are never members of other groups.
                    if (node == group || node is NodeGroupViewModel)
                    {
                        continue;
                    }

                    // A node belongs to the group when its center lies inside the group
                    var nodeCenter = new Point(
                        node.Location.X + node.NodeWidth / 2,
                        node.Location.Y + node.NodeHeight / 2);

                    if (groupBounds.Contains(nodeCenter))
                    {
                        members.Add(node);
                    }
                }

                membership[group] = members;
            }

            return membership;
        }

        /// <summary>
        /// Builds the layout model of the graph. Nodes that belong to a group node are
        /// collapsed into their group so the group itself gets laid out as one block.
        /// </summary>
        private List<LayoutEdge> BuildLayoutEdges(ICollection<NodeViewModelBase> layoutNodes, Dictionary<NodeViewModelBase, NodeGroupViewModel> nodeToGroup)
        {
            var layoutNodeSet = new HashSet<NodeViewModelBase>(layoutNodes);
            var edges = new List<LayoutEdge>();

            foreach (var connection in Connections)
            {
                var sourceConnector = connection.Source;
                var targetConnector = connection.Target;
                var sourceNode = sourceConnector?.Node;
                var targetNode = targetConnector?.Node;
                if (sourceNode is null || targetNode is null)
                {
                    continue;
                }

                var sourceInGroup = nodeToGroup.TryGetValue(sourceNode, out var sourceGroup);
                var targetInGroup = nodeToGroup.TryGetValue(targetNode, out var targetGroup);

                var source = sourceInGroup ? sourceGroup : sourceNode;
                var target = targetInGroup ? targetGroup : targetNode;
                // Edges inside one group collapse to a self edge and are dropped.
                if (source is null || target is null || source == target)
                {
                    continue;
                }

                if (!layoutNodeSet.Contains(source) || !layoutNodeSet.Contains(target))
                {
                    continue;
                }

                var sourcePorts = sourceNode.Output;
                var sourcePortIndex = sourcePorts?.IndexOf(sourceConnector) ?? -1;
                edges.Add(new LayoutEdge
                {
                    Source = source,
                    Target = target,
                    // Ports of collapsed group members are not distinct layout ports
                    SourcePortIndex = sourceInGroup || sourcePortIndex < 0 ? 0 : sourcePortIndex,
                    SourcePortCount = sourceInGroup || sourcePorts is null ? 1 : Math.Max(1, sourcePorts.Count),
                    // Anchors measured on screen become offsets relative to the node; nodes kept inside a
                    // group fall back to the geometric default anchors as their positions are recomputed.
                    SourceAnchorOffset = sourceInGroup ? LayoutEdge.UnknownOffset : AnchorOffset(sourceConnector, sourceNode),
                    TargetAnchorOffset = targetInGroup ? LayoutEdge.UnknownOffset : AnchorOffset(targetConnector, targetNode)
                });
            }

            return edges;
        }

        /// <summary>
        /// Converts an absolute anchor point (global canvas coordinates) into an offset relative
        /// to the node's location. Returns <see cref="LayoutEdge.UnknownOffset"/> when the anchor
        /// has not been measured yet.
        /// </summary>
        private static Point AnchorOffset(ConnectorViewModel connector, NodeViewModelBase node)
        {
            var anchor = connector.Anchor;
            // An unset anchor, the default (0, 0), means the connector has not been measured yet.
            return anchor == default
                ? LayoutEdge.UnknownOffset
                : new Point(anchor.X - node.Location.X, anchor.Y - node.Location.Y);
        }

        private static LayoutOptions CreateLayoutOptions(
            LayoutDirection direction,
            LayoutQuality quality,
            NodeAlignment alignment,
            Point origin,
            IReadOnlyDictionary<NodeViewModelBase, Size> sizeOverrides = null)
        {
            // Horizontal flow uses a 100 layer gap and a 40 node gap. Top-down uses 80 and 60.
            var isHorizontal = direction == LayoutDirection.LeftToRight;

            return new()
            {
                Direction = direction,
                Quality = quality,
                LayerGap = isHorizontal ? 100 : 80,
                NodeGap = isHorizontal ? 40 : 60,
                Origin = origin,
                Alignment = alignment,
                SizeOverrides = sizeOverrides
            };
        }

        /// <summary>
        /// Computes the relative positions of all member nodes inside each group. Returns the
        /// (possibly enlarged) size of every group afterwards, keyed by the group node itself.
        /// </summary>
        private Dictionary<NodeViewModelBase, Size> LayoutGroupMembers(
            Dictionary<NodeGroupViewModel, List<NodeViewModelBase>> groupMembership,
            LayoutDirection direction,
            LayoutQuality quality,
            out Dictionary<NodeGroupViewModel, Dictionary<NodeViewModelBase, Point>> relativePositions)
        {
            var groupSizes = new Dictionary<NodeViewModelBase, Size>();
            relativePositions = new();

            foreach (var (group, members) in groupMembership)
            {
                if (members.Count == 0)
                {
                    groupSizes[group] = group.GroupSize;
                    continue;
                }

                // Member edges are built without a group mapping. The layout set then keeps only
                // edges between members of the same group.
                var memberEdges = BuildLayoutEdges(members, new());
                var memberOptions = CreateLayoutOptions(direction, quality, LayoutAlignment, new(50, 50));
                var memberLayout = HierarchicalLayoutEngine.Compute(members, memberEdges, memberOptions);

                var relative = new Dictionary<NodeViewModelBase, Point>();
                foreach (var member in members)
                {
                    // A member that the engine did not place falls back to (50, 50) inside its
                    // group.
                    relative[member] = memberLayout.Positions.GetValueOrDefault(member, new(50, 50));
                }
                relativePositions[group] = relative;

                // Groups only grow, never shrink. They are given a 50-unit margin beyond the
                // member content, to the right and below.
                var contentBounds = memberLayout.Bounds.IsEmpty ? new Rect() : memberLayout.Bounds;
                groupSizes[group] = new(
                    Math.Max(group.GroupSize.Width, contentBounds.Right + 50),
                    Math.Max(group.GroupSize.Height, contentBounds.Bottom + 50));
            }

            return groupSizes;
        }

        /// <summary>
        /// Computes a complete layout strategy result for one candidate direction without touching the UI.
        /// </summary>
        private LayoutResult ComputeLayout(
            LayoutDirection direction,
            LayoutQuality quality,
            Dictionary<NodeGroupViewModel, List<NodeViewModelBase>> groupMembership,
            out Dictionary<NodeGroupViewModel, Dictionary<NodeViewModelBase, Point>> groupRelativePositions,
            out Dictionary<NodeViewModelBase, Size> groupSizes)
        {
            // Determine which nodes belong to which group (a node belongs to the first group containing it)
            var nodeToGroup = new Dictionary<NodeViewModelBase, NodeGroupViewModel>();
            foreach (var (group, members) in groupMembership)
            {
                foreach (var member in members)
                {
                    // TryAdd keeps the first group in the membership order for a node inside
                    // overlapping groups.
                    nodeToGroup.TryAdd(member, group);
                }
            }

            // Layout the group members and size groups
            groupSizes = LayoutGroupMembers(groupMembership, direction, quality, out groupRelativePositions);

            // Lay out all nodes outside of groups, with the groups as blocks
            var layoutNodes = Nodes.Where(n => !nodeToGroup.ContainsKey(n)).ToList();
            var edges = BuildLayoutEdges(layoutNodes, nodeToGroup);
            // Group sizes are passed as size overrides, so each group is laid out as one block of
            // its enlarged size.
            var options = CreateLayoutOptions(direction, quality, LayoutAlignment, new(100, 100), groupSizes);

            return HierarchicalLayoutEngine.Compute(layoutNodes, edges, options);
        }

        /// <summary>
        /// Applies a computed layout result to node positions and group geometries.
        /// </summary>
        private static void ApplyLayout(
            LayoutResult result,
            Dictionary<NodeGroupViewModel, Dictionary<NodeViewModelBase, Point>> groupRelativePositions,
            Dictionary<NodeViewModelBase, Size> groupSizes)
        {
            foreach (var (node, position) in result.Positions)
            {
                // Top-level positions are applied first. Group members below are offset from the
                // group's new location.
                node.Location = position;
            }

            foreach (var (group, relative) in groupRelativePositions)
            {
                if (groupSizes.TryGetValue(group, out var size))
                {
                    group.GroupSize = size;
                }

                foreach (var (member, position) in relative)
                {
                    member.Location = new(group.Location.X + position.X, group.Location.Y + position.Y);
                }
            }
        }

        /// <summary>
        /// Runs the hierarchical layout engine and applies positions and group sizes.
        /// When no direction is given, both flow directions are computed and the better
        /// candidate is applied.
        /// </summary>
        private void RunAutoLayout(LayoutDirection? direction = null)
        {
            try
            {
                SetBusyState("Arranging nodes...");

                // Nodes are on screen, so their actual sizes can be measured before laying out
                RequestMeasureNodeSizes?.Invoke();

                if (Nodes.Count == 0)
                {
                    return;
                }

                var groupMembership = GetGroupMembership();

                LayoutResult bestResult = null;
                Dictionary<NodeGroupViewModel, Dictionary<NodeViewModelBase, Point>> bestGroupPositions = null;
                Dictionary<NodeViewModelBase, Size> bestGroupSizes = null;

                // Left-to-right is evaluated first, so it becomes the initial best result that
                // top-down must beat.
                var directions = direction.HasValue
                    ? new[] { direction.Value }
                    : new[] { LayoutDirection.LeftToRight, LayoutDirection.TopDown };
                // A fixed direction asked for by the user uses the fast pass. The smart layout
                // computes both directions with the comprehensive pass before choosing one.
                var quality = direction.HasValue ? LayoutQuality.Fast : LayoutQuality.Comprehensive;

                foreach (var candidateDirection in directions)
                {
                    var result = ComputeLayout(candidateDirection, quality, groupMembership, out var groupPositions, out var groupSizes);
                    if (bestResult is null || IsBetterLayout(result, bestResult))
                    {
                        bestResult = result;
                        bestGroupPositions = groupPositions;
                        bestGroupSizes = groupSizes;
                    }
                }

                if (bestResult is not null)
                {
                    ApplyLayout(bestResult, bestGroupPositions, bestGroupSizes);
                }
            }
            finally
            {
                ResetBusyState();
            }
        }

        /// <summary>
        /// Cycles the alignment of generated nodes: left → center → right → left.
        /// </summary>
        private void CycleAlignment()
        {
            LayoutAlignment = LayoutAlignment switch
            {
                NodeAlignment.Left => NodeAlignment.Center,
                NodeAlignment.Center => NodeAlignment.Right,
                NodeAlignment.Right => NodeAlignment.Left,
                _ => NodeAlignment.Right,
            };
        }

        private static bool IsBetterLayout(LayoutResult candidate, LayoutResult current)
        {
            // Candidates of the same direction are ranked by score, and the lower score wins. A
            // candidate with an equal score does not replace the current best.
            if (candidate.Direction == current.Direction)
            {
                return candidate.Score < current.Score;
            }

            var horizontal = candidate.Direction == LayoutDirection.LeftToRight ? candidate : current;
            var vertical = candidate.Direction == LayoutDirection.LeftToRight ? current : candidate;
            // The two flow directions are compared only by edge crossings, and top-down must have
            // strictly fewer to win. A tie, for example 3 crossings each, keeps left-to-right.
            // Scores are compared only between candidates of the same direction.
            var useVertical = vertical.Crossings < horizontal.Crossings;

            // Returns true only when the candidate is the one chosen. RunAutoLayout then keeps the
            // first candidate unless this says otherwise.
            return ReferenceEquals(candidate, useVertical ? vertical : horizontal);
        }

        private void AutoLayoutTopDown()
        {
            RunAutoLayout(LayoutDirection.TopDown);
        }

        private void AutoLayoutLeftToRight()
        {
            RunAutoLayout(LayoutDirection.LeftToRight);
        }

        public void AutoLayoutSmart()
        {
            RunAutoLayout();
        }

        private void ToggleDebug()
        {
            if (SelectedNodes is null || !SelectedNodes.Any()) return;

            foreach (var node in SelectedNodes)
            {
                // The breakpoint flag is toggled per node, so a mixed selection inverts each node
                // individually.
                node.TaskInstance.BreakOnPreExecution = !node.TaskInstance.BreakOnPreExecution;
            }
        }
        
        /// <summary>
        /// Creates a compiled workflow file
        /// </summary>
        internal void CompileInto(IWorkflow workflow = null)
        {
            workflow ??= _runtime.Current;
            if (workflow is null)
            {
                return;
            }

            // Stop a possibly running execution first so the compiled graph never
            // ends up attached to a workflow instance that is still being executed.
            _runtime.StopIfRequiredAsync(_logger).GetAwaiter().GetResult();

            // Refresh tags in case they were changed after a compile attempt
            Tags = workflow.Tags is not null
                ? new ObservableCollection<string>(workflow.Tags)
                : new ObservableCollection<string>();

            _compilerService.Compile(Nodes, Connections, workflow);
        }

        /// <summary>
        /// Gets the current compiled workflow
        /// </summary>
        /// <param name="embedReferences">Whether to embed assembly references or not</param>
        /// <param name="packages">The NuGet packages to embed</param>
        /// <param name="tags">The workflow tags</param>
        /// <param name="assemblyFilesToEmbed">The assembly file paths to embed</param>
        public byte[] GetCompiledWorkflow(bool embedReferences = false, IEnumerable<string> packages = null, string[] tags = null, IEnumerable<string> assemblyFilesToEmbed = null)
        {
            var currentWorkflow = this._runtime.Current
                ?? this._runtime.Create();

            // A workflow without a name is packed under its id.
            var name = currentWorkflow.Name ?? currentWorkflow.Id.ToString();

            var builder = Jalvivex.Workflows.Fluent.FluentWorkflow.Create(
                name,
                loggerFactory: null);

            var workflow = builder
                .WithTags(currentWorkflow.Tags?.ToArray() ?? [])
                .ConfigureWorkflow(wf =>
                {
                    // Preserve existing ID and trigger strategy
                    wf.Id = currentWorkflow.Id;
                    wf.SetTriggerStrategy(currentWorkflow.GetTriggerStrategy());
                })
                .Build();

            // Compile (inner) workflow data
            CompileInto(workflow);

            // Pack workflow
            using var container = new ManagedWorkflow(_loggerFactory, _assemblyLoaderService);
            var containerModel = container.CreateNew(
                workflow,
                $"{Environment.UserName}@{Environment.UserDomainName}",
                null
                );

            containerModel.DesignerData = _compilerService.BuildProjectContainerData((Workflow)workflow, Nodes, Connections, Packages, Tags);

            // Add NuGet packages
            if (packages is not null)
            {
                foreach (var package in packages)
                {
                    // A package entry like "Name, 2.1.0" is split at the comma. An entry without a
                    // comma is added as version 1.0.0.
                    if (package.Contains(","))
                    {
                        var spl = package.Split(',');
                        containerModel.AddPackage(spl[0].Trim(), spl[1].Trim(), null, "https://api.nuget.org/v3/index.json", "nuget");
                    }
                    else
                    {
                        containerModel.AddPackage(package, "1.0.0", null, "https://api.nuget.org/v3/index.json", "nuget");
                    }
                }   
            }

            // Add existing packages
            if (Packages is not null)
            {
                foreach (var package in Packages)
                {
                    containerModel.AddPackage(package);
                }
            }

            // Set tags
            if (tags is not null)
            {
                container.Tags = tags.ToList();
            }

            // Embed referenced assemblies
            if (embedReferences && assemblyFilesToEmbed is not null)
            {
                // Don't embed host-irrelevant assemblies
                foreach (var filePath in assemblyFilesToEmbed.Distinct().Where(File.Exists))
                {
                    var assemblyName = AssemblyName.GetAssemblyName(filePath).FullName;
                    if (AssemblyLoaderService.IsIrrelevantAssemblyName(assemblyName))
                    {
                        continue;
                    }

                    // Get content & embed it
                    containerModel.Embed(assemblyName, File.ReadAllBytes(filePath));

                    // Update container references
                    containerModel.AddReference(assemblyName, filePath);
                }

                // Embedding always requests a changed id.
                return container.Save(addTimestamp: false, changeId: true);
            }

            // Otherwise the id change follows !embedReferences. This line is reached both without
            // embedding and when embedding was requested without files.
            return container.Save(addTimestamp: false, changeId: !embedReferences);
        }

        /// <summary>
        /// Gets the current compiled workflow by patching the semantic inside a trusted hosted container.
        /// </summary>
        /// <param name="hostedContainerData">The original hosted workflow container payload.</param>
        /// <param name="tags">The workflow tags</param>
        public byte[] GetPatchedCompiledWorkflow(byte[] hostedContainerData, string[] tags = null)
        {
            var currentWorkflow = this._runtime.Current
                ?? this._runtime.Create();

            var name = currentWorkflow.Name ?? currentWorkflow.Id.ToString();

            var builder = Jalvivex.Workflows.Fluent.FluentWorkflow.Create(
                name,
                loggerFactory: null);

            var workflow = builder
                .WithTags(currentWorkflow.Tags?.ToArray() ?? [])
                .ConfigureWorkflow(wf =>
                {
                    // Preserve existing ID and trigger strategy
                    wf.Id = currentWorkflow.Id;
                    wf.SetTriggerStrategy(currentWorkflow.GetTriggerStrategy());
                })
                .Build();

            // Compile (inner) workflow data
            CompileInto(workflow);

            using var container = new ManagedWorkflow(_loggerFactory, _assemblyLoaderService);

            // Replace semantic payload while preserving existing embedded content & metadata
            var containerModel = container.CreateFrom(workflow, hostedContainerData);
            containerModel.DesignerData = _compilerService.BuildProjectContainerData((Workflow)workflow, Nodes, Connections, Packages, Tags);

            // Add existing packages
            if (Packages is not null)
            {
                foreach (var packageInfo in Packages)
                {
                    // Packages already in the hosted container, matched by name, version and
                    // target framework, are not added twice.
                    if (!containerModel.Packages.Any(x =>
                            x.Name == packageInfo.Name &&
                            x.Version == packageInfo.Version &&
                            x.TargetFramework == packageInfo.TargetFramework))
                    {
                        containerModel.AddPackage(packageInfo);
                    }
                }
            }

            // Set tags
            if (tags is not null)
            {
                container.Tags = tags.ToList();
            }

            // The id stays the same, so the host sees an update of the existing workflow.
            return container.Save(addTimestamp: false, changeId: false);
        }

        #endregion

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            // The handler is detached before stopping, so no events reach the collections being
            // cleared.
            _runtime.TaskEventRaised -= EditorViewModelOnTaskEventRaised;

            // Make sure no workflow is still running before the runtime is disposed.
            _runtime.StopIfRequiredAsync(_logger).GetAwaiter().GetResult();
            _runtime.Dispose();

            _events?.Clear();
            AvailableTasks?.Clear();
            AvailableTriggers?.Clear();
            Nodes?.Clear();
            Connections?.Clear();
            _assemblyTypeCache.Clear();
            _events = null;
        }

        /// <summary>
        /// Validates the current workflow without executing it.
        /// Checks for common issues like misplaced triggers, disconnected nodes,
        /// cycles, and unreachable sections. Highlights problematic nodes.
        /// </summary>
        /// <returns>True if the workflow is valid, false otherwise.</returns>
        private bool ValidateWorkflow()
        {
            // Clear previous validation state
            foreach (var node in Nodes)
            {
                node.HasValidationError = false;
                node.ValidationMessage = null;
            }

            var errorNodes = new Dictionary<NodeViewModelBase, List<string>>();

            // 1. Find start nodes
            var startNodes = Nodes.OfType<StartNodeViewModel>().ToList();

            // Build adjacency map
            var adjacency = new Dictionary<NodeViewModelBase, List<NodeViewModelBase>>();
            foreach (var node in Nodes)
            {
                adjacency[node] = new List<NodeViewModelBase>();
            }
            foreach (var conn in Connections)
            {
                var source = conn.Source?.Node;
                var target = conn.Target?.Node;
                // Only nodes present in Nodes get adjacency entries. Connections from unknown
                // nodes are ignored.
                if (source is not null && target is not null && adjacency.ContainsKey(source))
                {
                    adjacency[source].Add(target);
                }
            }

            // 2. Triggers must not have incoming connections
            foreach (var trigger in Nodes.Where(n => n is TriggerNodeViewModel).ToList())
            {
                if (Connections.Any(c => c.Target?.Node == trigger))
                {
                    AddError(trigger, "Triggers must not have incoming connections — they can only have outputs.", errorNodes);
                }
            }

            // 3. Start nodes must be fed by triggers only
            foreach (var startNode in startNodes)
            {
                if (!Connections.Any(c => c.Target?.Node == startNode && c.Source?.Node is TriggerNodeViewModel))
                {
                    AddError(startNode, "The Start node requires a Trigger connected to its input, otherwise the workflow will not start.", errorNodes);
                }

                var nonTriggerSources = Connections
                    .Where(c => c.Target?.Node == startNode && c.Source?.Node is not TriggerNodeViewModel)
                    .Select(c => c.Source?.Node)
                    .Where(n => n is not null)
                    .ToList();
                foreach (var source in nonTriggerSources)
                {
                    AddError(source, $"Only triggers can be connected to the Start node input. '{source.TaskInstance?.Name}' is not a trigger.", errorNodes);
                    AddError(startNode, $"Non-trigger node '{source.TaskInstance?.Name}' is connected to the Start input.", errorNodes);
                }
            }

            // 4. Check for circular references (cycles)
            var visited = new HashSet<NodeViewModelBase>();
            var inStack = new HashSet<NodeViewModelBase>();
            var cycleNodes = new HashSet<NodeViewModelBase>();

            foreach (var node in Nodes)
            {
                if (!visited.Contains(node))
                {
                    // Every unvisited node starts a depth-first search, so cycles in parts not
                    // reachable from the start node are found too.
                    DetectCycles(node, adjacency, visited, inStack, cycleNodes);
                }
            }

            foreach (var cycleNode in cycleNodes)
            {
                AddError(cycleNode, "Part of a circular reference (cycle detected).", errorNodes);
            }

            // 5. Check for unreachable nodes from start
            if (startNodes.Count > 0)
            {
                var reachable = new HashSet<NodeViewModelBase>();
                foreach (var start in startNodes)
                {
                    CollectReachable(start, adjacency, reachable);
                }

                // Triggers feeding a start node are reachable as well
                foreach (var start in startNodes)
                {
                    foreach (var trigger in Connections
                                 .Where(c => c.Target?.Node == start && c.Source?.Node is TriggerNodeViewModel)
                                 .Select(c => c.Source.Node))
                    {
                        reachable.Add(trigger);
                    }
                }

                // Groups are layout containers and are never reported as unreachable.
                foreach (var node in Nodes.Where(n => !reachable.Contains(n) && n is not NodeGroupViewModel))
                {
                    AddError(node, "Not reachable from the Start node.", errorNodes);
                }
            }

            // 6. Check for disconnected nodes (no incoming and no outgoing connections)
            foreach (var node in Nodes)
            {
                // The start node and groups are exempt from the connection check.
                if (node is StartNodeViewModel ||
                    node is NodeGroupViewModel)
                {
                    continue;
                }

                bool hasIncoming = Connections.Any(c => c.Target?.Node == node);
                bool hasOutgoing = Connections.Any(c => c.Source?.Node == node);

                if (!hasIncoming && !hasOutgoing)
                {
                    AddError(node, "Node has no connections." + Environment.NewLine + "Press CTRL+F5 to start anyway.", errorNodes);
                }
            }

            // 7. Validate individual node types

            // SetVariableTask - check for empty value
            foreach (var node in Nodes.Where(n => n.TaskInstance is SetVariableTask))
            {
                var setTask = (SetVariableTask)node.TaskInstance;
                if (string.IsNullOrWhiteSpace(setTask.Value))
                {
                    AddError(node, "SetVariable Task requires a Value.", errorNodes);
                }
            }

            // Scope tasks (and scope-based variants) - check if they have child elements in the scope
            foreach (var node in Nodes.Where(n => n is TransactionScopeNodeViewModel))
            {
                var output = node.Output.FirstOrDefault();
                // Only the first output is checked as the scope branch.
                if (output is not null && !output.IsConnected)
                {
                    AddError(node, $"Scope task '{node.TaskInstance?.Name}' has no child elements in its Scope branch.", errorNodes);
                }
            }

            // Apply validation errors to nodes
            foreach (var kvp in errorNodes)
            {
                kvp.Key.HasValidationError = true;
                kvp.Key.ValidationMessage = string.Join(Environment.NewLine, kvp.Value);
            }

            // Collect all messages for the summary
            var allMessages = new List<string>();

            // A missing start node is counted as an issue without being attached to any node.
            if (startNodes.Count == 0)
            {
                allMessages.Add("No Start node found. Every workflow requires a Start node.");
            }

            foreach (var item in errorNodes)
            {
                var nodeName = item.Key.TaskInstance?.Name ?? item.Key.ToString();
                foreach (var msg in item.Value)
                {
                    allMessages.Add($"[{nodeName}] {msg}");
                }
            }

            // Validation passes only with no messages at all. Nodes with SkipValidation never add
            // any.
            if (allMessages.Count == 0)
            {
                StatusText = "✔ Validation passed — no issues found.";
                return true;
            }

            StatusText = $"⚠ Validation: {allMessages.Count} issue(s) found — hover over highlighted nodes for details.";
            return false;
        }

        /// <summary>
        /// Detects cycles in the graph using DFS.
        /// </summary>
        private static bool DetectCycles(
            NodeViewModelBase node,
            Dictionary<NodeViewModelBase, List<NodeViewModelBase>> adjacency,
            HashSet<NodeViewModelBase> visited,
            HashSet<NodeViewModelBase> inStack,
            HashSet<NodeViewModelBase> cycleNodes)
        {
            // A node enters the stack on the way down and leaves it on the way up. A neighbour
            // still on the stack closes a cycle.
            visited.Add(node);
            inStack.Add(node);

            if (adjacency.TryGetValue(node, out var neighbors))
            {
                foreach (var neighbor in neighbors)
                {
                    if (!visited.Contains(neighbor))
                    {
                        if (DetectCycles(neighbor, adjacency, visited, inStack, cycleNodes))
                        {
                            // Nodes on the path back to the cycle are also marked, so every node
                            // that leads into a detected cycle is flagged.
                            cycleNodes.Add(node);
                        }
                    }
                    else if (inStack.Contains(neighbor))
                    {
                        // Cycle found
                        cycleNodes.Add(node);
                        cycleNodes.Add(neighbor);
                        // Returning here leaves the remaining neighbours unvisited in this call,
                        // and the node stays in inStack.
                        return true;
                    }
                }
            }

            inStack.Remove(node);
            // The result reports whether this node was marked, which propagates the cycle upward.
            return cycleNodes.Contains(node);
        }

        /// <summary>
        /// Collects all nodes reachable from a starting node.
        /// </summary>
        private static void CollectReachable(
            NodeViewModelBase start,
            Dictionary<NodeViewModelBase, List<NodeViewModelBase>> adjacency,
            HashSet<NodeViewModelBase> reachable)
        {
            var stack = new Stack<NodeViewModelBase>();
            stack.Push(start);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                // HashSet.Add returns false for nodes already seen, so each node is expanded once
                // even in cyclic graphs.
                if (!reachable.Add(node))
                {
                    continue;
                }

                if (adjacency.TryGetValue(node, out var neighbors))
                {
                    foreach (var neighbor in neighbors)
                    {
                        if (!reachable.Contains(neighbor))
                        {
                            stack.Push(neighbor);
                        }
                    }
                }
            }
        }

        private void ExecuteCopy() => CopySelection();
        private void ExecuteCut() => CopySelection(true);
        private void ExecutePaste() => PasteSelection();
        private void ExecuteStartWorkflow() => StartWorkflow();
        private void ExecuteStartUiContextWorkflow() => StartWorkflow(uiContext: true);
        private void ExecuteCreateNew() => CreateNewWorkflow(dontAsk: false);
        private void ExecuteValidateWorkflow() => ValidateWorkflow();
        private void ExecuteStartWorkflowSkipValidation() => StartWorkflow(uiContext: false, skipValidation: true);
        private void ClearContextInputs() => ContextInputs.Clear();
        private void ClearContextResults() => ContextResultTree.Clear();

        /// <summary>
        /// Marks a node as having a validation error.
        /// </summary>
        private static void AddError(NodeViewModelBase node, string message, Dictionary<NodeViewModelBase, List<string>> errorNodes)
        {
            // Nodes marked SkipValidation collect no errors and are never highlighted.
            if (node.SkipValidation)
            {
                return;
            }

            if (!errorNodes.ContainsKey(node))
            {
                errorNodes[node] = new List<string>();
            }

            errorNodes[node].Add(message);
        }
    }
}
