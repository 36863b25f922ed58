/*
 * Code-behind for the workflow list: double-clicking a row runs the view model's
 * OpenInEditorCommand when it can execute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jalvivex.Workflows.UI.Core.ViewModels;

namespace Jalvivex.Workflows.UI.Core.Controls;

public partial class WorkflowHostView : UserControl
{
    public WorkflowHostView()
    {
        InitializeComponent();
    }

    private void OnWorkflowDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only react to double clicks on a populated row (empty list-view area is still part of the ListView).
        if (e.OriginalSource is not DependencyObject source || FindItem(source) is null)
            return;

        if (DataContext is WorkflowHostViewModel vm && vm.OpenInEditorCommand.CanExecute(null))
        {
            vm.OpenInEditorCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Walks up the visual parents from the clicked element until it finds a ListViewItem or runs
    /// out of parents. A null result means the click landed on blank space, not on a row.
    /// </summary>
    private static ListViewItem? FindItem(DependencyObject? source)
    {
        while (source is not null and not ListViewItem)
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        return source as ListViewItem;
    }
}
