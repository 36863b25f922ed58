/*
 * Shows the package editor in a window that closes when the editor's close button is clicked and,
 * once loaded, sets a dark title-bar attribute through the desktop window manager.
 */
using System.Windows;
using Jalvivex.Workflows.UI.Core.NativeMethods;

namespace Jalvivex.Workflows.UI.Core.Views;

public partial class PackageEditorWindow : Window
{
    public PackageEditorWindow()
    {
        this.InitializeComponent();
        Loaded += PackageEditorWindow_Loaded;
        this.Editor.CloseButton.Click += CloseButton_Click;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void PackageEditorWindow_Loaded(object? sender, RoutedEventArgs e) {
        SetTitleBarColor();
    }

    /// <summary>
    /// Runs from Loaded because the interop handle is only valid after the window's native source
    /// exists.
    /// </summary>
    private void SetTitleBarColor() {
        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int[] darkMode = {1};

        // Attribute 19 is tried first, and attribute 20 is set only when that call returns a
        // nonzero result.
        if (DwmApi.DwmSetWindowAttribute(hwnd, 19,
                darkMode, sizeof(int)) != 0) {
            DwmApi.DwmSetWindowAttribute(hwnd,
                20, darkMode,
                sizeof(int));
        }
        
        // Widens the window by one unit and forces a layout pass right away.
        this.Width += 1;
        this.UpdateLayout();
    }
}
