/*
 * Wraps a WPF color in a solid brush and reads the color back out of one, so connector colors can
 * be shown by the view.
 */
using System;
using System.Windows.Media;




using System.Windows;
using System.Windows.Controls;

namespace Nodify.Calculator
{
    internal static class ColorToSolidBrushConverter
    {
        public static Brush Convert(System.Windows.Media.Color value)
        {
            SolidColorBrush returnBrush = new SolidColorBrush(value);
            return returnBrush;

        }
        public static System.Windows.Media.Color ConvertBack(Brush value)
        {

            if (value is SolidColorBrush skColor)
                return skColor.Color;

            // Any brush that is not a SolidColorBrush, including null, yields the default color.
            return default;
        }
    }
}
