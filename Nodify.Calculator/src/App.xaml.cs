using System.Windows;

namespace Nodify.Calculator;

/// <summary>Starts with the window that creates or opens a project.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new StartupWindow().Show();
    }
}
