/*
 * Code-behind for the project browser tree: a double-click hands the tree's selected item to the
 * view model's OpenItem, or null when the selection is not a ProjectItemBase.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jalvivex.Workflows.UI.Core.ViewModels;

namespace Jalvivex.Workflows.UI.Core.Controls.ProjectBrowser;

public partial class ProjectBrowser : UserControl
{
    public ProjectBrowser()
    {
        InitializeComponent();
    }

    private void Control_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ProjectExplorerViewModel pevm)
        {
            pevm.OpenItem(((TreeView)sender).SelectedItem as ProjectItemBase);
        }
    }
}
