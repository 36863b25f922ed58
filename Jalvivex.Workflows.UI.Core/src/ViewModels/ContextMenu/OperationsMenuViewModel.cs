using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.UI.Core.Shared;
using Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels;
using Nodify;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Jalvivex.Workflows.UI.Core.ViewModels.ContextMenu
{
    /// <summary>
    /// Context menu that offers tasks or triggers for placement, split into logical, basic,
    /// compatible, third-party and remaining groups. It closes itself two minutes after opening.
    /// </summary>
    public class OperationsMenuViewModel : ObservableObject
    {
        /// <summary>
        /// The _auto close timer
        /// </summary>
        private readonly DispatcherTimer _autoCloseTimer;
        
        /// <summary>
        /// Coalesces rapid catalog mutations so the filter runs once per batch
        /// instead of once per item.
        /// </summary>
        private readonly DispatcherTimer _refreshDebounce;

        /// <summary>
        /// The _editor view model
        /// </summary>
        private readonly EditorViewModel _editorViewModel;

        /// <summary>
        /// The _connector
        /// </summary>
        private ConnectorViewModel _connector;

        /// <summary>
        /// The _is visible
        /// </summary>
        private bool _isVisible;

        /// <summary>
        /// The _location
        /// </summary>
        private Point _location;

        /// <summary>
        /// The _search text
        /// </summary>
        private string _searchText;

        /// <summary>
        /// Occurs when [closed].
        /// </summary>
        public event Action Closed;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is visible.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is visible; otherwise, <c>false</c>.
        /// </value>
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                SetField(ref _isVisible, value);
                // Closed is raised on every assignment of false, even when the menu was already
                // hidden.
                if (value == false)
                    Closed?.Invoke();
            }
        }

        /// <summary>
        /// Gets or sets the location.
        /// </summary>
        /// <value>
        /// The location.
        /// </value>
        public Point Location
        {
            get => _location;
            set => SetField(ref _location, value);
        }

        /// <summary>
        /// Gets or sets the connector.
        /// </summary>
        /// <value>
        /// The connector.
        /// </value>
        public ConnectorViewModel Connector
        {
            get => _connector;
            set => SetField(ref _connector, value);
        }

        /// <summary>
        /// Gets or sets the search text.
        /// </summary>
        /// <value>
        /// The search text.
        /// </value>
        public string SearchText
        {
            get => _searchText;
            set
            {
                SetField(ref _searchText, value);
                // Every change rebuilds all groups. Close setting this to null also triggers a
                // rebuild.
                UpdateTaskList(Connector);
            }
        }

        /// <summary>
        /// Gets the create operation command.
        /// </summary>
        /// <value>
        /// The create operation command.
        /// </value>
        public INodifyCommand CreateOperationCommand { get; }

        /// <summary>
        /// The _available operations backing store
        /// </summary>
        private NodifyObservableCollection<OperationInfoViewModel> _availableOperations = new();

        /// <summary>
        /// Gets or sets the available operations.
        /// </summary>
        /// <value>
        /// The available operations.
        /// </value>
        public NodifyObservableCollection<OperationInfoViewModel> AvailableOperations 
        {
            get { return _availableOperations; } 
            set { SetField(ref _availableOperations, value); } 
        }

        /// <summary>
        /// The _compatible operations backing store
        /// </summary>
        private NodifyObservableCollection<OperationInfoViewModel> _compatibleOperations = new();

        /// <summary>
        /// Gets or sets the compatible operations.
        /// </summary>
        /// <value>
        /// The compatible operations.
        /// </value>
        public NodifyObservableCollection<OperationInfoViewModel> CompatibleOperations
        {
            get { return _compatibleOperations; } 
            set { SetField(ref _compatibleOperations, value); } 
        }

        /// <summary>
        /// The _core logical operations backing store
        /// </summary>
        private NodifyObservableCollection<OperationInfoViewModel> _coreLogicalOperations = new();

        /// <summary>
        /// Gets or sets the core logical operations.
        /// </summary>
        /// <value>
        /// The core logical operations.
        /// </value>
        public NodifyObservableCollection<OperationInfoViewModel> CoreLogicalOperations
        {
            get { return _coreLogicalOperations; } 
            set { SetField(ref _coreLogicalOperations, value); } 
        }

        /// <summary>
        /// The _core basic operations backing store
        /// </summary>
        private NodifyObservableCollection<OperationInfoViewModel> _coreBasicOperations = new();

        /// <summary>
        /// Gets or sets the core basic operations.
        /// </summary>
        /// <value>
        /// The core basic operations.
        /// </value>
        public NodifyObservableCollection<OperationInfoViewModel> CoreBasicOperations 
        {
            get { return _coreBasicOperations; }
            set { SetField(ref _coreBasicOperations, value); }
        }

        /// <summary>
        /// The non-Jalvivex operations backing store
        /// </summary>
        private NodifyObservableCollection<OperationInfoViewModel> _nonJalvivexOperations = new();

        /// <summary>
        /// Gets or sets the tasks contributed by non-Jalvivex assemblies.
        /// </summary>
        public NodifyObservableCollection<OperationInfoViewModel> NonJalvivexOperations
        {
            get { return _nonJalvivexOperations; }
            set { SetField(ref _nonJalvivexOperations, value); }
        }

        /// <summary>
        /// Gets the close command.
        /// </summary>
        /// <value>
        /// The close command.
        /// </value>
        public ICommand CloseCommand { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationsMenuViewModel" /> class.
        /// </summary>
        /// <param name="editorViewModel">The editor view model.</param>
        public OperationsMenuViewModel(EditorViewModel editorViewModel)
        {
            _editorViewModel = editorViewModel;
            CreateOperationCommand = new DelegateCommand<OperationInfoViewModel>(CreateOperation);
            CloseCommand = new DelegateCommand(Close);

            // Counts from OpenAt only. Typing in the search box does not extend the two minutes.
            _autoCloseTimer = new DispatcherTimer()
            {
                Interval = TimeSpan.FromMinutes(2),
            };
            _autoCloseTimer.Tick += (_, _) => Close();

            _refreshDebounce = new DispatcherTimer()
            {
                Interval = TimeSpan.FromMilliseconds(150),
            };
            _refreshDebounce.Tick += (_, _) =>
            {
                // Stopped first so that one batch of changes produces exactly one rebuild.
                _refreshDebounce.Stop();
                // Changes that arrive after the menu closed are dropped, since the next OpenAt
                // rebuilds anyway.
                if (IsVisible)
                    UpdateTaskList(Connector);
            };

            // Keep the offered list in sync with the catalogs while the menu is open.
            _editorViewModel.AvailableTasks.CollectionChanged += OnCatalogChanged;
            // Tasks and triggers share the handler, because either catalog can feed the list.
            _editorViewModel.AvailableTriggers.CollectionChanged += OnCatalogChanged;
        }

        private void OnCatalogChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (!IsVisible) return;
            // Restarting on each change delays the rebuild until 150 ms after the last change. For
            // example, 20 additions 10 ms apart give one rebuild about 150 ms after the twentieth.
            _refreshDebounce.Stop();
            _refreshDebounce.Start();
        }

        /// <summary>
        /// Opens at.
        /// </summary>
        /// <param name="targetLocation">The target location.</param>
        /// <param name="connector">The connector.</param>
        public void OpenAt(Point targetLocation, ConnectorViewModel connector = null)
        {
            // The rebuild receives the connector as an argument. This assignment only exposes it
            // for binding.
            Connector = connector;
            
            // Populate the list BEFORE showing so the popup does not appear empty.
            UpdateTaskList(connector);

            Location = targetLocation;
            IsVisible = true;
            // Started only after the menu is visible, so a tick cannot close a menu that never
            // opened.
            _autoCloseTimer.Start();
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void Close()
        {
            // This guard makes repeated calls harmless. The timer, CloseCommand and
            // CreateOperation can all call Close.
            if (IsVisible)
            {
                _autoCloseTimer.Stop();
                // Hidden before state is cleared, so Closed handlers still see SearchText and
                // Connector.
                IsVisible = false;
                SearchText = null;
                Connector = null;
            }
        }

        /// <summary>
        /// Updates the task list.
        /// </summary>
        private void UpdateTaskList(ConnectorViewModel connector = null)
        {
            // Never touch the catalog from a worker thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Calls made off the UI thread are replayed synchronously on the dispatcher. Without
            // an Application, the rebuild runs on the calling thread.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                var reentrantConnector = connector;
                dispatcher.Invoke(() => UpdateTaskList(reentrantConnector));
                return;
            }

            // A null search becomes empty, and Contains("") matches every named entry.
            var searchFilter = SearchText ?? string.Empty;
            // Triggers are offered only for an input connector on a node whose exact type is
            // StartNodeViewModel; subclasses get tasks. Entries with a null TaskInstance or name
            // are filtered out. Trigger entries reuse the catalog node, while task entries get
            // fresh node instances.
            var tasks = connector?.IsInput == true && connector.Node?.GetType() == typeof(StartNodeViewModel)
                ? _editorViewModel.AvailableTriggers.ToArray()
                    .Where(x => x.TaskInstance?.Name?.Contains(searchFilter, StringComparison.OrdinalIgnoreCase) == true).Select(nodeViewModelBase => new OperationInfoViewModel
                    {
                        Title = nodeViewModelBase.TaskInstance?.Name,
                        Operation = nodeViewModelBase,
                    }).ToList()
                : _editorViewModel.AvailableTasks.ToArray()
                    .Where(x => x.TaskInstance?.Name?.Contains(searchFilter, StringComparison.OrdinalIgnoreCase) == true).Select(CreateOperationInfoViewModel)
                    .ToList();

            // Fresh instances replace the old ones, so bindings are notified through the property
            // setters.
            CoreLogicalOperations = new NodifyObservableCollection<OperationInfoViewModel>();
            CoreBasicOperations = new NodifyObservableCollection<OperationInfoViewModel>();
            CompatibleOperations = new NodifyObservableCollection<OperationInfoViewModel>();
            NonJalvivexOperations = new NodifyObservableCollection<OperationInfoViewModel>();

            // Empty is a valid state (e.g. the start connector offers triggers and none are
            // registered): set it directly.
            if (tasks.Count == 0)
            {
                // The other groups were already emptied above, so every group ends up empty.
                AvailableOperations = new NodifyObservableCollection<OperationInfoViewModel>();
                return;
            }

            // Maps each declared input data type to the entries that accept it.
            Dictionary<Type, List<OperationInfoViewModel>> dict = new();

            foreach (var operationInfoViewModel in tasks)
            {
                // Only input definitions declared directly on the task type count, because
                // inherited attributes are excluded. An entry without a task instance contributes
                // nothing.
                var dataExchangeAttributes = operationInfoViewModel.Operation?.TaskInstance?
                    .GetType()
                    .GetCustomAttributes(typeof(WorkflowTaskInputDefinitionAttribute), false)
                    .Cast<WorkflowTaskDataExchangeAttributeBase>()
                    ?? Array.Empty<WorkflowTaskDataExchangeAttributeBase>();

                foreach (var attribute in dataExchangeAttributes)
                {
                    if (dict.TryGetValue(attribute.Type, out var list))
                    {
                        // A task can declare several inputs of one type, but it is listed once per
                        // type.
                        if (list.Contains(operationInfoViewModel) == false)
                            list.Add(operationInfoViewModel);
                    }
                    else
                    {
                        dict[attribute.Type] = [operationInfoViewModel];
                    }
                }
            }

            foreach (var viewModel in tasks)
            {
                var categoryAttribute = viewModel?.Operation?.TaskInstance?.GetType().GetCustomAttributes(typeof(WorkflowTaskCategoryAttribute), false)
                                            .FirstOrDefault() as WorkflowTaskCategoryAttribute;

                // Only the first category attribute is read. "Core Triggers" entries also land
                // here.
                if (categoryAttribute is not null && ((categoryAttribute.Category == "Core" && categoryAttribute.SubCategory == "Logical") || categoryAttribute.Category == "Core Triggers"))
                    CoreLogicalOperations.Add(viewModel);
            }
            
            foreach (var viewModel in tasks)
            {
                var categoryAttribute = viewModel?.Operation?.TaskInstance?.GetType().GetCustomAttributes(typeof(WorkflowTaskCategoryAttribute), false)
                                            .FirstOrDefault() as WorkflowTaskCategoryAttribute;

                // AddToBasicCollection pulls an entry of any category into this group. The groups
                // are not exclusive, so one entry can appear in several.
                if (categoryAttribute is not null && ((categoryAttribute.Category == "Core" && categoryAttribute.SubCategory == "Basic") || categoryAttribute.AddToBasicCollection))
                    CoreBasicOperations.Add(viewModel);
            }

            // Anything from an assembly outside Jalvivex goes into its own group.
            foreach (var viewModel in tasks)
            {
                var assembly = viewModel?.Operation?.TaskInstance?.GetType().Assembly;
                // Prefix match on the full assembly name including the dot.
                if (assembly is not null && !assembly.FullName.StartsWith("Jalvivex."))
                    NonJalvivexOperations.Add(viewModel);
            }

            // The compatible group is filled only when dragging from an output. It uses every
            // output the source node's task type declares, not just the dragged connector.
            if (connector is { IsOutput: true })
            {
                var dataTypes = connector.Node?.TaskInstance?
                    .GetType()
                    .GetCustomAttributes(typeof(WorkflowTaskOutputDefinitionAttribute), false)
                    .Cast<WorkflowTaskDataExchangeAttributeBase>();

                if (dataTypes is not null && dataTypes.Any())
                {
                    foreach (var dataType in dataTypes)
                    {
                        foreach (var kvp in dict)
                        {
                            // An input type accepts the output when it is the same type or a base
                            // type. For example, an input of object accepts an output of string.
                            if (kvp.Key.IsAssignableFrom(dataType.Type))
                            {
                                foreach (var viewModel in kvp.Value)
                                {
                                    // Several output types can match the same entry, so it is
                                    // added only once.
                                    if (!CompatibleOperations.Contains(viewModel))
                                        CompatibleOperations.Add(viewModel);
                                }
                            }
                        }
                    }
                }
            }

            // Each group is sorted by title after it is filled and re-wrapped, which raises change
            // notifications again.
            CoreBasicOperations = new NodifyObservableCollection<OperationInfoViewModel>(CoreBasicOperations.OrderBy(x => x.Title));

            CoreLogicalOperations = new NodifyObservableCollection<OperationInfoViewModel>(CoreLogicalOperations.OrderBy(x => x.Title));

            NonJalvivexOperations = new NodifyObservableCollection<OperationInfoViewModel>(NonJalvivexOperations.OrderBy(x => x.Title));

            CompatibleOperations = new NodifyObservableCollection<OperationInfoViewModel>(CompatibleOperations.OrderBy(x => x.Title));

            // Remaining entries are those in no other group. For example, 10 entries with 3
            // logical, 2 basic, 1 compatible that is also basic, and no third-party entries leave
            // 5 here.
            AvailableOperations = new NodifyObservableCollection<OperationInfoViewModel>(
                tasks.Except(NonJalvivexOperations).Except(CoreLogicalOperations).Except(CompatibleOperations).Except(CoreBasicOperations).OrderBy(x => x.Title));
        }

        /// <summary>
        /// Creates the operation info view model.
        /// </summary>
        /// <param name="nodeViewModelBase">The node view model base.</param>
        /// <returns>Returns OperationInfoViewModel.</returns>
        private static OperationInfoViewModel CreateOperationInfoViewModel(TaskNodeViewModel nodeViewModelBase)
        {
            // The catalog node acts as a template. Each menu entry gets its own instance through
            // the type's parameterless constructor.
            var operationInfoViewModel = new OperationInfoViewModel
            {
                Title = nodeViewModelBase.TaskInstance?.Name,
                Operation = (NodeViewModelBase)Activator.CreateInstance(nodeViewModelBase.GetType())!
            };

            operationInfoViewModel.Operation.InitializeConnections();
            // The search filter only admits entries with a TaskInstance, so this dereference
            // holds.
            operationInfoViewModel.Operation.SetTaskType(nodeViewModelBase.TaskInstance!.GetType());
            return operationInfoViewModel;
        }

        /// <summary>
        /// Creates the operation.
        /// </summary>
        /// <param name="operationInfo">The operation info.</param>
        private void CreateOperation(OperationInfoViewModel operationInfo)
        {
            // The new node is placed where the menu was opened.
            operationInfo.Operation.Location = Location;

            _editorViewModel.AddTask(operationInfo.Operation);

            // Dragging from an input connects the new node's first output; otherwise its first
            // input is used.
            var target = _editorViewModel.PendingConnection.Source?.IsInput == true ?
                operationInfo.Operation.Output.FirstOrDefault() : operationInfo.Operation.Input.FirstOrDefault();

            _editorViewModel.Connect(_editorViewModel.PendingConnection.Source, target);

            // Close runs after connecting, because Close clears Connector.
            Close();
        }
    }
}
