/*
 * Defines a property name/type pair and a modal dialog that collects a model name plus at least
 * one such property. Rows are edited in a grid-bound observable collection. Once both checks pass,
 * they are copied into the public list and the dialog closes with a true result.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace Nodify.Calculator;

/// <summary>
/// Model property information
/// </summary>
public class ModelPropertyInfo
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "string";
}

/// <summary>
/// Dialog for creating a data model with properties
/// </summary>
public partial class CreateModelDialog : Window
{
    public string ModelName { get; private set; } = string.Empty;
    public List<ModelPropertyInfo> Properties { get; } = [];

    private readonly ObservableCollection<ModelPropertyInfo> _properties = [];

    public CreateModelDialog()
    {
        InitializeComponent();
        PropertiesGrid.ItemsSource = _properties;
    }

    private void AddProperty_Click(object sender, RoutedEventArgs e)
    {
        // New rows default to a string type, named from the current count, so with one row present
        // the next is Property2.
        _properties.Add(new ModelPropertyInfo { Name = $"Property{_properties.Count + 1}", Type = "string" });
    }

    private void OnCreateClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ModelNameBox.Text))
        {
            MessageBox.Show("Please enter a model name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Unlike the function dialog, an empty property list is rejected and the window stays
        // open.
        if (_properties.Count == 0)
        {
            MessageBox.Show("Please add at least one property.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ModelName = ModelNameBox.Text.Trim();
        // Filled only on success, so callers reading this list after a cancel see it empty.
        Properties.AddRange(_properties);

        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
