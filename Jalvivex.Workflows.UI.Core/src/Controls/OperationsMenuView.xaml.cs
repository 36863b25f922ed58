/*
 * Puts keyboard focus in the search box each time the menu becomes visible, posting the focus call
 * from a pool thread back to the UI dispatcher.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Jalvivex.Workflows.UI.Core.Controls;

public partial class OperationsMenuView : UserControl
{
    public OperationsMenuView()
    {
        InitializeComponent();
        IsVisibleChanged += OperationsMenuView_IsVisibleChanged;
    }

    private void OperationsMenuView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A null or non-bool value counts as false here.
        if (e.NewValue as bool? ?? default)
        {

            _ = Task.Run(() =>
            {
                SearchText.Dispatcher.Invoke(() =>
                {
                    SearchText.Focus();
                });
            });

        }
    }
}
