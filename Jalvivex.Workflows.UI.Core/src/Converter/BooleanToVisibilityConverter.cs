/*
 * Converts a bound value to Visibility. It first tries the value's string form as a bool, then as
 * a number, and finally checks the value for null. Negate inverts the condition, and
 * FalseVisibility is returned when the condition fails.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Jalvivex.Workflows.UI.Core.Converter;

public sealed class BooleanToVisibilityConverter : MarkupExtension, IValueConverter
{
    #region Properties

    public Visibility FalseVisibility { get; set; } = Visibility.Collapsed;
    public bool Negate { get; set; }

    #endregion

    #region IValueConverter Members

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null value gives a null string, so both parses fail and the null check decides, giving
        // FalseVisibility unless Negate is set.
        string input = value?.ToString();

        // Try bool parsing first
        if (bool.TryParse(input, out bool boolResult))
        {
            return (Negate ? !boolResult : boolResult) ? Visibility.Visible : FalseVisibility;
        }

        // Try double parsing
        if (double.TryParse(input, out double doubleResult))
        {
            // Example: 0 or -2.5 counts as false and 0.1 as true. The numeric string "3" also
            // lands here, parsed with the current culture.
            bool condition = Negate ? !(doubleResult > 0) : (doubleResult > 0);
            return condition ? Visibility.Visible : FalseVisibility;
        }

        // Any other object, such as a non-numeric string, is visible just because it is not null.
        bool valueIsNotNull = value != null;
        return (Negate ? !valueIsNotNull : valueIsNotNull) ? Visibility.Visible : FalseVisibility;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Ignores Negate and FalseVisibility and returns true only for Visibility.Visible.
        return value is Visibility visibility && visibility == Visibility.Visible;
    }

    #endregion

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }
}
