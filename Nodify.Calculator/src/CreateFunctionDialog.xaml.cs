/*
 * Collects a function name and lists of input and output parameters in a modal window. Rows live
 * in observable collections bound to the two grids. Only when Create passes validation are they
 * copied into the public lists, and the dialog then closes with a true result for the caller to
 * read.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace Nodify.Calculator;

/// <summary>
/// Dialog for creating a function with input and output parameters
/// </summary>
public partial class CreateFunctionDialog : Window
{
    public string FunctionName { get; private set; } = string.Empty;
    public List<FunctionParameterInfo> InputParameters { get; } = [];
    public List<FunctionParameterInfo> OutputParameters { get; } = [];

    /// <summary>
    /// Grid-bound working rows; the public lists stay empty until Create succeeds.
    /// </summary>
    private readonly ObservableCollection<FunctionParameterInfo> _inputs = [];
    private readonly ObservableCollection<FunctionParameterInfo> _outputs = [];

    public CreateFunctionDialog()
    {
        InitializeComponent();
        InputParamsGrid.ItemsSource = _inputs;
        OutputParamsGrid.ItemsSource = _outputs;
    }

    private void AddInput_Click(object sender, RoutedEventArgs e)
    {
        // The name counts from existing rows: with two rows present, the next is param3.
        _inputs.Add(new FunctionParameterInfo { Name = $"param{_inputs.Count + 1}", Type = "string" });
    }

    private void AddOutput_Click(object sender, RoutedEventArgs e)
    {
        _outputs.Add(new FunctionParameterInfo { Name = $"result{_outputs.Count + 1}", Type = "string" });
    }

    private void OnCreateClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(FunctionNameBox.Text))
        {
            MessageBox.Show("Please enter a function name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        FunctionName = FunctionNameBox.Text.Trim();
        // The same row objects are added, so edits made in the grid carry over.
        InputParameters.AddRange(_inputs);
        OutputParameters.AddRange(_outputs);

        // Setting DialogResult closes the modal window and becomes the return value of ShowDialog.
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
