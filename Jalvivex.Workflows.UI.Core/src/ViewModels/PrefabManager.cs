/*
 * Manages prefabs, saved groups of editor nodes kept through the settings service under the
 * "prefabs" group with the ".prefab" extension. Add serializes the editor's current selection and
 * stores it under a generated name, InsertPrefab pastes each selected prefab back into the editor
 * as a group, and Remove deletes the selected entries. LoadItems rebuilds the full list in
 * _allItems from the stored keys, while Items is the list shown to the user, filtered from
 * _allItems whenever SearchText changes.
 */
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.UI.Core.Contracts.Services;
using Jalvivex.Workflows.UI.Core.Shared;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

public class PrefabManagerViewModel : ObservableObject
{
    private const string PrefabGroup = "prefabs";
    private const string PrefabExtension = ".prefab";
    private readonly EditorViewModel _editorViewModel;
    private readonly IGeneralSettingsService _settingsService;
    private readonly ILogger<PrefabManagerViewModel> _logger;
    private string? _searchText;
    private IList<PrefabItem> _allItems = [];
    private ObservableCollection<PrefabItem> _items = new();
    private ObservableCollection<PrefabItem> _selectedItems = new();

    public ICommand AddCommand { get; set; }
    public ICommand RemoveCommand { get; set; }
    public ICommand InsertCommand { get; set; }
    /// <summary>
    /// Set by the view to bring an item into view; Add calls it with the newly saved prefab.
    /// </summary>
    public Action<PrefabItem>? RequestFocusItem { get; set; }

    public ObservableCollection<PrefabItem> Items
    {
        get => _items;
        set => SetField(ref _items, value);
    }

    public ObservableCollection<PrefabItem> SelectedItems
    {
        get => _selectedItems;
        set => SetField(ref _selectedItems, value);
    }

    public string? SearchText
    {
        get => _searchText;
        set
        {
            SetField(ref _searchText, value);
            UpdateItems();
        }
    }

    public PrefabManagerViewModel(ILoggerFactory loggerFactory, EditorViewModel editorViewModel, IGeneralSettingsService settingsService)
    {
        _editorViewModel = editorViewModel;
        _settingsService = settingsService;
        _logger = loggerFactory.CreateLogger<PrefabManagerViewModel>();

        AddCommand = new DelegateCommand(Add);
        RemoveCommand = new DelegateCommand(Remove);
        InsertCommand = new DelegateCommand(InsertPrefab);

        LoadItems();
    }

    private void UpdateItems()
    {
        // Case-insensitive substring match on the file name; a null search text matches everything.
        Items = new ObservableCollection<PrefabItem>(_allItems.Where(x => x != null && (x.Name ?? string.Empty).ToLower().Contains((_searchText ?? string.Empty).ToLower())));
    }

    private void InsertPrefab()
    {
        if (!SelectedItems!.Any()) return;

        foreach (var item in SelectedItems.ToArray())
        {
            // Each prefab's stored content is read by its name; an entry with no stored value is
            // skipped, and each pasted group is labelled with the prefab's name.
            var value = _settingsService.GetValue(PrefabGroup, item.Name!, PrefabExtension);
            if (value != null)
            {
                _editorViewModel.PasteSelectionAsGroup(value, item.Name);
            }
        }
    }

    private void Remove()
    {
        if (SelectedItems?.Count > 0)
        {
            foreach (var item in SelectedItems)
            {
                // The entry leaves _allItems even if deleting its stored value fails; LoadItems at
                // the end rebuilds the list from storage, so a prefab that could not be deleted
                // shows up again.
                _allItems.Remove(item);
                try
                {
                    _settingsService.RemoveValue(PrefabGroup, item.Name, PrefabExtension);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error deleting prefab: {item.Name}");
                }
            }
        }

        LoadItems();
    }

    private void Add()
    {
        try
        {
            // Nothing is saved when both the serialized prefab and the node list come back null.
            var (prefab, newNodes) = _editorViewModel.SerializeSelection();
            if (prefab == null && newNodes == null)
                return;

            // Get joined names
            var names = newNodes!.Select(x => x.TaskInstance?.Name).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            var joinedNames = string.Join(", ", names);
            // For example, the names "Read File, Parse Json, Send Mail" are 32 characters long, so
            // they become "Read File, Parse Json, Send Ma...".
            if (joinedNames.Length > 30)
            {
                joinedNames = joinedNames[..30] + "...";
            }

            // The first block of a new GUID, upper-cased, keeps two prefabs of the same nodes
            // apart, giving names such as "(Wait)_1A2B3C4D"; sanitizing then drops characters not
            // allowed in file names, such as a '/' taken from a node name.
            var newPrefabName = $"({joinedNames})_{Guid.NewGuid().ToString().Split('-')[0].ToUpperInvariant()}";
            newPrefabName = SanitizeFileName(newPrefabName);

            _settingsService.SetValue(PrefabGroup, newPrefabName, prefab, PrefabExtension);
            var newFilePath = _settingsService.ResolvePath(PrefabGroup, newPrefabName, PrefabExtension);

            // LoadItems replaces this entry with one built from storage, so the loop below finds
            // the new prefab by comparing file paths, not by object.
            _allItems.Add(new PrefabItem() { FilePath = newFilePath });
            LoadItems();

            // Highlight and scroll the newly added prefab
            PrefabItem? itemToFocus = null;

            foreach (var item in Items)
            {
                item.IsHighlighted = item.FilePath == newFilePath;
                if (item.IsHighlighted)
                    itemToFocus = item;
            }

            if (itemToFocus != null)
                RequestFocusItem?.Invoke(itemToFocus);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding new prefab.");
        }
    }

    private string SanitizeFileName(string newPrefabName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(newPrefabName.Where(c => !invalidChars.Contains(c)).ToArray());
    }

    /// <summary>
    /// Each stored key is turned into a full path; the item's Name is derived from that path.
    /// </summary>
    public void LoadItems()
    {
        try
        {
            var groupValues = _settingsService.GetKeys(PrefabGroup, PrefabExtension);

            // prepare a list of prefab items
            _allItems = groupValues.Select(key => new PrefabItem()
            {
                FilePath = _settingsService.ResolvePath(PrefabGroup, key, PrefabExtension)
            }).ToList();

            // Items is set to the whole list, so a search text typed earlier is not reapplied
            // here.
            Items = new ObservableCollection<PrefabItem>(_allItems);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading prefabs.");
        }
    }
}

/// <summary>
/// One stored prefab file. Name is always derived from FilePath, and setting Name renames the file
/// on disk.
/// </summary>
public class PrefabItem : ObservableObject
{
    private string? _filePath;
    private bool _isHighlighted;
    private string? _name;
    public bool IsHighlighted
    {
        get => _isHighlighted;
        set => SetField(ref _isHighlighted, value);
    }

    public string? Name
    {
        get => Path.GetFileNameWithoutExtension(FilePath);
        set
        {
            SetField(ref _name, value);
            UpdateFileName(value);
        }
    }

    public string? FilePath
    {
        get => _filePath;
        set
        {
            // Name depends on the path, so a changed path raises a change for Name as well.
            if (SetField(ref _filePath, value)) OnPropertyChanged(nameof(Name));
        }
    }

    /// <summary>
    /// Moves the file to name plus ".prefab" in the same folder and points FilePath at it, which
    /// raises Name. A blank name or a file that does not exist leaves everything unchanged. If the
    /// move throws, for example because a file with that name already exists, Name is raised again
    /// so the view goes back to the name taken from the unchanged path.
    /// </summary>
    private void UpdateFileName(string? name)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(name))
                return;

            if (File.Exists(FilePath))
            {
                var newFilePath = Path.Combine(Path.GetDirectoryName(FilePath)!, name + ".prefab");
                File.Move(FilePath!, newFilePath);
                FilePath = newFilePath;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError($"Error renaming prefab '{FilePath}' to '{name}': {ex}");
            OnPropertyChanged(nameof(Name));
        }
    }
}
