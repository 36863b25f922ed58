using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jalvivex.Workflows.UI.Core.ViewModels.ContextMenu;

namespace Jalvivex.Workflows.UI.Core.Controls;

/// <summary>Lists the available tasks; dragging one onto the editor adds it there.</summary>
public partial class ToolboxView : UserControl
{
    public ToolboxView()
    {
        InitializeComponent();
    }

    private void Item_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && sender is ListBox { SelectedItem: OperationInfoViewModel item } listBox)
        {
            DragDrop.DoDragDrop(listBox, new DataObject("ToolboxItem", item), DragDropEffects.Copy);
        }
    }
}
