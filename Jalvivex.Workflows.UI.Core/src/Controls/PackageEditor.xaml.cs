using System.Windows.Controls;

namespace Jalvivex.Workflows.UI.Core.Controls;

/// <summary>Lists the workflow's packages and lets the user add, update and remove them.</summary>
public partial class PackageEditor : UserControl
{
    public PackageEditor()
    {
        InitializeComponent();
    }
}
