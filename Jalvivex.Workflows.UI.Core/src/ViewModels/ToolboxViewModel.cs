/*
 * Builds the searchable toolbox of task templates from the editor's available tasks and sorts them
 * into four lists ordered by title: core basic, core logical, third-party, and the rest as
 * extensions. Refresh runs at construction, on every SearchText set, and 150 ms after the last
 * change to AvailableTasks. Each run creates fresh template nodes and replaces the list
 * collections wholesale. _allItems keeps the flat result of the last refresh. UpdateHighlights
 * uses it to mark templates whose declared inputs accept an output type of the editor's selected
 * node, and it runs again whenever SelectedNode changes or the lists are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.UI.Core.Shared;
using Jalvivex.Workflows.UI.Core.ViewModels.ContextMenu;
using Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

public class ToolboxViewModel : ObservableObject
{
    private readonly EditorViewModel _editorViewModel;

    /// <summary>
    /// Flat list of every item from the latest Refresh, including items that fall into no category
    /// list; UpdateHighlights walks it.
    /// </summary>
    private readonly List<OperationInfoViewModel> _allItems = new();
    private string _searchText;
    private NodifyObservableCollection<OperationInfoViewModel> _coreBasicItems = new();
    private NodifyObservableCollection<OperationInfoViewModel> _coreLogicalItems = new();
    private NodifyObservableCollection<OperationInfoViewModel> _extensionItems = new();
    private NodifyObservableCollection<OperationInfoViewModel> _nonJalvivexItems = new();
    /// <summary>
    /// The Tick handler stops the timer before refreshing, so a burst of collection changes yields
    /// a single Refresh 150 ms after the last change.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _refreshDebounce;

    public string SearchText
    {
        get => _searchText;
        set
        {
            SetField(ref _searchText, value);
            // Refresh runs on every set, since the result of SetField is not checked, and it runs
            // at once, without the debounce.
            Refresh();
        }
    }

    public NodifyObservableCollection<OperationInfoViewModel> CoreBasicItems
    {
        get => _coreBasicItems;
        set => SetField(ref _coreBasicItems, value);
    }

    public NodifyObservableCollection<OperationInfoViewModel> CoreLogicalItems
    {
        get => _coreLogicalItems;
        set => SetField(ref _coreLogicalItems, value);
    }

    public NodifyObservableCollection<OperationInfoViewModel> ExtensionItems
    {
        get => _extensionItems;
        set => SetField(ref _extensionItems, value);
    }

    public NodifyObservableCollection<OperationInfoViewModel> NonJalvivexItems
    {
        get => _nonJalvivexItems;
        set => SetField(ref _nonJalvivexItems, value);
    }

    public ToolboxViewModel(EditorViewModel editorViewModel)
    {
        _editorViewModel = editorViewModel;
        _refreshDebounce = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(150) };
        _refreshDebounce.Tick += (_, _) =>
        {
            _refreshDebounce.Stop();
            Refresh();
        };
        // Only changes to the task collection are debounced; searches and the initial build
        // refresh immediately.
        _editorViewModel.AvailableTasks.CollectionChanged += (_, _) => ScheduleRefresh();
        _editorViewModel.PropertyChanged += OnEditorPropertyChanged;
        Refresh();
    }

    private void ScheduleRefresh()
    {
        // Stop followed by Start restarts the interval, so each new change pushes the pending
        // refresh back by another 150 ms.
        _refreshDebounce.Stop();
        _refreshDebounce.Start();
    }

    private void OnEditorPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EditorViewModel.SelectedNode))
            UpdateHighlights();
    }

    public void Refresh()
    {
        var filter = SearchText ?? string.Empty;
        // ToArray takes a snapshot of the tasks. An empty filter matches every non-null name.
        // Tasks with a null TaskInstance or Name are dropped, so later code can dereference
        // TaskInstance. For example, the filter "add" keeps "Add Row" and "Read Address".
        var allItems = _editorViewModel.AvailableTasks.ToArray()
            .Where(x => x.TaskInstance?.Name?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true)
            .Select(CreateOperationInfoViewModel).ToList();

        _allItems.Clear();
        _allItems.AddRange(allItems);

        var coreBasicItems = new List<OperationInfoViewModel>();
        var coreLogicalItems = new List<OperationInfoViewModel>();
        var nonJalvivexItems = new List<OperationInfoViewModel>();
        foreach (var item in allItems)
        {
            // Only the task type's own attribute is read (inherit false). A task without one goes
            // into neither core list but can still be third-party or an extension.
            var category =
                item.Operation?.TaskInstance.GetType().GetCustomAttributes(typeof(WorkflowTaskCategoryAttribute), false)
                    ?.FirstOrDefault() as WorkflowTaskCategoryAttribute;
            if (category != null)
            {
                // An item can land in both the logical and the basic list, and also in the
                // non-Jalvivex list; the lists are not exclusive.
                if (category.Category == "Core" && category.SubCategory == "Logical" ||
                    category.Category == "Core Triggers")
                    coreLogicalItems.Add(item);

                if (category.Category == "Core" && category.SubCategory == "Basic" ||
                    category.AddToBasicCollection)
                    coreBasicItems.Add(item);
            }

            var taskType = item.Operation?.TaskInstance.GetType();
            // Tasks whose assembly name does not start with "Jalvivex." are treated as third-party,
            // whatever their category attribute says.
            if (taskType != null && !taskType.Assembly.FullName.StartsWith("Jalvivex."))
                nonJalvivexItems.Add(item);
        }

        CoreBasicItems = new NodifyObservableCollection<OperationInfoViewModel>(
            coreBasicItems.OrderBy(x => x.Title));

        CoreLogicalItems = new NodifyObservableCollection<OperationInfoViewModel>(
            coreLogicalItems.OrderBy(x => x.Title));

        NonJalvivexItems =
            new NodifyObservableCollection<OperationInfoViewModel>(nonJalvivexItems.OrderBy(x => x.Title));

        // Extensions are whatever remains. A Jalvivex task with category Core/Logical is excluded
        // here, while one in another category with AddToBasicCollection false lands here.
        ExtensionItems = new NodifyObservableCollection<OperationInfoViewModel>(allItems.Except(nonJalvivexItems)
            .Except(coreLogicalItems)
            .Except(coreBasicItems)
            .OrderBy(x => x.Title));

        // The newly created items need their highlight state set against the current selection.
        UpdateHighlights();
    }

    private void UpdateHighlights()
    {
        var selected = _editorViewModel.SelectedNode;
        // Output types come only from the selected task's own
        // WorkflowTaskOutputDefinitionAttribute entries. With no selection, no task or no such
        // attributes, the list stays empty and every item is unhighlighted.
        var outputTypes = new List<Type>();
        if (selected?.TaskInstance != null)
        {
            var outputAttributes =
                selected.TaskInstance.GetType().GetCustomAttributes(typeof(WorkflowTaskOutputDefinitionAttribute), false)
                    .Cast<WorkflowTaskDataExchangeAttributeBase>();
            foreach (var attribute in outputAttributes)
                outputTypes.Add(attribute.Type);
        }

        foreach (var item in _allItems)
        {
            if (outputTypes.Count == 0 || item.Operation?.TaskInstance == null)
            {
                item.IsHighlighted = false;
                continue;
            }

            var inputAttributes =
                item.Operation.TaskInstance.GetType().GetCustomAttributes(typeof(WorkflowTaskInputDefinitionAttribute),
                        false)
                    .Cast<WorkflowTaskDataExchangeAttributeBase>();

            bool highlight = false;
            foreach (var attribute in inputAttributes)
            {
                foreach (var outputType in outputTypes)
                {
                    // An input accepts an output when the input's type is assignable from it. An
                    // object input matches a string output, but a string input does not match an
                    // object output.
                    if (attribute.Type.IsAssignableFrom(outputType))
                    {
                        highlight = true;
                        // This break leaves only the inner loop; the check after it leaves the
                        // outer loop.
                        break;
                    }
                }

                if (highlight)
                    break;
            }

            item.IsHighlighted = highlight;
        }
    }

    private static OperationInfoViewModel CreateOperationInfoViewModel(
        TaskNodeViewModel nodeViewModelBase)
    {
        // A new node of the same view-model type is created, so the toolbox entry shares no node
        // state with the entry in AvailableTasks. Activator requires the type to have a public
        // parameterless constructor.
        var node = (NodeViewModelBase)Activator.CreateInstance(nodeViewModelBase.GetType())!;
        node.InitializeConnections();
        // TaskInstance is dereferenced without a null check; Refresh passes only tasks whose
        // TaskInstance is non-null.
        node.SetTaskType(nodeViewModelBase.TaskInstance.GetType(), null);
        return new OperationInfoViewModel
        {
            Title = nodeViewModelBase.TaskInstance?.Name,
            Operation = node
        };
    }
}
