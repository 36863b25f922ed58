using System.Windows;
using Microsoft.Win32;

namespace Nodify.Calculator;

/// <summary>Asks for a new project's name and the folder it is created in.</summary>
public partial class NewProjectDialog : Window
{
    public NewProjectDialog()
    {
        InitializeComponent();
    }

    public string ProjectName { get; private set; } = string.Empty;

    public string ProjectDirectory { get; private set; } = string.Empty;

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Project Folder" };
        if (dialog.ShowDialog() == true)
            DirectoryBox.Text = dialog.FolderName;
    }

    private void OnCreateClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text) || string.IsNullOrWhiteSpace(DirectoryBox.Text))
        {
            MessageBox.Show("Please enter a project name and folder.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ProjectName = NameBox.Text.Trim();
        ProjectDirectory = DirectoryBox.Text.Trim();
        DialogResult = true;
    }
}
