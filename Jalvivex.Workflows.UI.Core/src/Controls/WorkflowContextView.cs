/*
 * Routes the standard Copy command on the results tree to the selected context node, so copying
 * runs that node's CopyKeyValueCommand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jalvivex.Workflows.UI.Core.ViewModels;

namespace Jalvivex.Workflows.UI.Core.Controls;

public partial class WorkflowContextView : UserControl
{
    public WorkflowContextView()
    {
        InitializeComponent();

        ResultsTree.CommandBindings.Add(
            new CommandBinding(
                ApplicationCommands.Copy,
                OnCopySelectedNode,
                OnCanCopySelectedNode));
    }

    private void OnCanCopySelectedNode(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = ResultsTree.SelectedItem is WorkflowContextNodeViewModel;
        // Marking the query handled stops it from routing further, so Copy is disabled whenever
        // the selection is not a context node.
        e.Handled = true;
    }

    private void OnCopySelectedNode(object sender, ExecutedRoutedEventArgs e)
    {
        if (ResultsTree.SelectedItem is WorkflowContextNodeViewModel node)
        {
            node.CopyKeyValueCommand.Execute(null);
            e.Handled = true;
        }
    }
}
