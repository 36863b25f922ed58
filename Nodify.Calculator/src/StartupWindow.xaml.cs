/*
 * Startup window that lets the user either create a project through a dialog or pick an existing
 * project file. It records the choice in ProjectManager and then replaces itself with the main
 * window.
 */
using Microsoft.Win32;
using System.Windows;
using Nodify.Calculator;

namespace Nodify.Calculator;

public partial class StartupWindow : Window
{
    public StartupWindow()
    {
        InitializeComponent();
    }

    private void NewProject_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new NewProjectDialog { Owner = this };
        // Cancelling the dialog returns early and leaves the project state unchanged.
        if (dialog.ShowDialog() != true) return;

        ProjectManager.CreateProject(dialog.ProjectName, dialog.ProjectDirectory);
        OpenMainWindow();
    }

    private void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open Project",
            Filter = ProjectManager.ProjectFilter,
            DefaultExt = ProjectManager.ProjectExtension
        };

        if (dialog.ShowDialog() != true) return;

        ProjectManager.OpenProject(dialog.FileName);
        OpenMainWindow();
    }

    private void OpenMainWindow()
    {
        var main = new MainWindow();
        main.Title = $"API Visual Executor — {ProjectManager.ProjectName}";
        // The new window is registered as the application's main window and shown before this one
        // closes, so the application keeps running; its title shows the project name set earlier.
        Application.Current.MainWindow = main;
        main.Show();
        Close();
    }
}
