/*
 * Code-behind for a prefab list. It lets a PrefabManagerViewModel ask the view to select, scroll
 * to and focus an item, and it copies the list's selection into that view model. A double-click
 * runs the insert command, and dragging copies the selected item. F2 starts an in-place rename by
 * swapping a DisplayName text block for a RenameBox text box; Enter, Escape or lost focus swaps
 * them back. Mouse wheel scrolling is replaced with a direct offset change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Jalvivex.Workflows.UI.Core.ViewModels;

namespace Jalvivex.Workflows.UI.Core.Views;

public partial class PrefabManager : UserControl {
    public PrefabManager() {
        this.InitializeComponent();
        this.DataContextChanged += this.OnDataContextChanged;
    }

    /// <summary>
    /// Clears the callback on the old view model so it no longer refers to this control, then
    /// points the new one at FocusItem.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
        if (e.OldValue is PrefabManagerViewModel oldVm) {
            oldVm.RequestFocusItem = null;
        }

        if (e.NewValue is PrefabManagerViewModel newVm) {
            newVm.RequestFocusItem = this.FocusItem;
        }
    }

    private void FocusItem(PrefabItem item) {
        this.PrefabListBox.SelectedItem = item;
        this.PrefabListBox.ScrollIntoView(item);
        // Focus is deferred to Input priority so the container created after ScrollIntoView can
        // exist when ContainerFromItem runs. If the container is still null, only the list box
        // gets focus.
        this.PrefabListBox.Dispatcher.BeginInvoke(() => {
            this.PrefabListBox.Focus();
            (this.PrefabListBox.ItemContainerGenerator.ContainerFromItem(item) as UIElement)?.Focus();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (!(sender is ListBox listBox)) {
            return;
        }

        if (this.DataContext is PrefabManagerViewModel vm) {
            // Assigns a new collection on each change instead of changing the old one. An empty
            // selection gives an empty collection, not null.
            vm.SelectedItems = listBox.SelectedItems.Count > 0
                ? new System.Collections.ObjectModel.ObservableCollection<PrefabItem>(
                    System.Linq.Enumerable.Cast<PrefabItem>(listBox.SelectedItems))
                : new System.Collections.ObjectModel.ObservableCollection<PrefabItem>();
        }
    }

    private void Control_OnMouseDoubleClick(object sender, MouseButtonEventArgs e) {
        if (!(sender is ListBox listBox) || listBox.SelectedItem == null) {
            return;
        }

        if (this.DataContext is PrefabManagerViewModel vm) {
            vm.InsertCommand.Execute(null);
        }
    }

    private void PrefabScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var sv = (ScrollViewer) sender;
        // Subtracts the raw delta, so one wheel notch of 120 scrolls 120 units. Marking the event
        // handled stops the default scroll from also running.
        sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// Searches the visual tree depth-first, testing each child before its own descendants, and
    /// returns the first T with the given name, or null.
    /// </summary>
    private static T? FindChild<T>(DependencyObject parent, string name) where T : FrameworkElement {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++) {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T element && element.Name == name)
                return element;
            T? found = FindChild<T>(child, name);
            if (found != null) return found;
        }

        return null;
    }

    private System.Windows.Point _dragStartPoint;
    private bool _isDragging;

    internal void PrefabList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        this._dragStartPoint = e.GetPosition(null);
        this._isDragging     = false;
    }

    internal void PrefabList_PreviewMouseMove(object sender, MouseEventArgs e) {
        if (e.LeftButton != MouseButtonState.Pressed)
            return;

        Point pos  = e.GetPosition(null);
        Vector diff = this._dragStartPoint - pos;
        // A drag starts only after the pointer moves at least the system drag distance on one
        // axis. For example, with a threshold of 4, a move of 3 by 3 is ignored.
        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        if (this._isDragging)
            return;

        if (!(sender is ListBox listBox) || !(listBox.SelectedItem is PrefabItem item))
            return;
        this._isDragging = true;
        DataObject data = new DataObject("PrefabItem", item);
        // DoDragDrop blocks until the drop finishes, so _isDragging stays true during it and the
        // selection is cleared only afterwards.
        System.Windows.DragDrop.DoDragDrop(listBox, data, DragDropEffects.Copy);
        this._isDragging = false;
        listBox.UnselectAll();
    }

    private void PrefabList_KeyDown(object sender, KeyEventArgs e) {
        if (e.Key == Key.F2) {
            if (!(sender is ListBox listBox) || !(listBox.SelectedItem is PrefabItem item))
                return;

            FrameworkElement? container = listBox.ItemContainerGenerator.ContainerFromItem(listBox.SelectedItem) as FrameworkElement;
            if (container == null)
                return;

            // Both named elements must exist in the item's template. If either is missing, the key
            // is still marked handled.
            TextBox? renameBox   = FindChild<TextBox>(container, "RenameBox");
            TextBlock? displayName = FindChild<TextBlock>(container, "DisplayName");
            if (renameBox != null && displayName != null)
                BeginRename(displayName, renameBox);
            e.Handled = true;
        }
    }

    private static void BeginRename(TextBlock displayName, TextBox renameBox) {
        displayName.Visibility = Visibility.Collapsed;
        renameBox.Visibility   = Visibility.Visible;
        renameBox.Focus();
        renameBox.SelectAll();
    }

    private static void EndRename(TextBox renameBox) {
        renameBox.Visibility = Visibility.Collapsed;

        // Looks for DisplayName only when the parent is a Grid, and only among its direct
        // children.
        if (renameBox.Parent is Grid grid) {
            foreach (UIElement child in grid.Children) {
                if (child is TextBlock tb && tb.Name == "DisplayName") {
                    tb.Visibility = Visibility.Visible;
                    break;
                }
            }
        }

        // Walks up to the enclosing ListBox and focuses it. If there is no ListBox, focus does not
        // move.
        FrameworkElement? ancestor = VisualTreeHelper.GetParent(renameBox) as FrameworkElement;
        while (ancestor != null && !(ancestor is ListBox)) {
            ancestor = VisualTreeHelper.GetParent(ancestor) as FrameworkElement;
        }
        (ancestor as UIElement)?.Focus();
    }

    /// <summary>
    /// Ends the rename without an explicit UpdateSource, so whether the text is saved depends on
    /// the binding's update trigger.
    /// </summary>
    private void RenameBox_LostFocus(object sender, RoutedEventArgs e) {
        if (sender is TextBox tb)
            EndRename(tb);
    }

    private void RenameBox_KeyDown(object sender, KeyEventArgs e) {
        if (!(sender is TextBox tb))
            return;

        if (e.Key == Key.Enter) {
            // On Enter, the typed text is sent to the bound source before the box is hidden.
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            EndRename(tb);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape) {
            // On Escape, the text is reloaded from the source, which discards the edit.
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            EndRename(tb);
            e.Handled = true;
        }
    }
}
