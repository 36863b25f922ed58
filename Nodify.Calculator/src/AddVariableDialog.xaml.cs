using System.Windows;
using System.Windows.Controls;

namespace Nodify.Calculator;

/// <summary>Asks for a variable's name, type and default value.</summary>
public partial class AddVariableDialog : Window
{
    public AddVariableDialog()
    {
        InitializeComponent();
    }

    public string VariableName { get; private set; } = string.Empty;

    public string VariableType { get; private set; } = "string";

    public string DefaultValue { get; private set; } = string.Empty;

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show("Please enter a variable name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        VariableName = NameBox.Text.Trim();
        VariableType = (string)((ComboBoxItem)TypeBox.SelectedItem).Content;
        DefaultValue = DefaultBox.Text;
        DialogResult = true;
    }
}
