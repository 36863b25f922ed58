/*
 * Value converter that works directly as a XAML markup extension and maps true to PositiveColor
 * and false to NegativeColor.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace Jalvivex.Workflows.UI.Core.Converter;

public class BooleanToColorConverter : MarkupExtension, IValueConverter
{
    #region Properties

    public SolidColorBrush PositiveColor { get; set; } = new(Colors.OrangeRed);
    public SolidColorBrush NegativeColor { get; set; } = new(Colors.DodgerBlue);

    #endregion

    #region IValueConverter Members

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unboxing throws when the value is null or not a bool.
        return (bool)value ? PositiveColor : NegativeColor;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // == on SolidColorBrush compares references, so a different brush with the same color
        // converts back to false.
        return value is SolidColorBrush color && color == PositiveColor;
    }

    #endregion

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Returning the instance lets the markup extension serve as the converter itself.
        return this;
    }
}
