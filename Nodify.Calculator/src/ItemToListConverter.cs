using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace Nodify.Calculator;

/// <summary>
/// Wraps a single bound item in a new List&lt;T&gt; whose T is the item's runtime type, so a lone
/// object can bind where a list is expected.
/// </summary>
public class ItemToListConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null passes through unchanged because it has no runtime type to build a list from.
        if (value == null)
            return value;

        // The element type we actually have on hand
        var elementType = value.GetType();

        // Make: List<T> where T = elementType
        var listType = typeof(List<>).MakeGenericType(elementType);

        // Instantiate that list via Activator, casting it to IList
        var list = Activator.CreateInstance(listType) as IList;
        if (list == null)
        {
            return list; 
        }

        // Add the bound item to that newly created list
        list.Add(value);

        // Return that list typed as List<elementType>
        return list;
    }

    /// <summary>
    /// One-way only; binding back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
