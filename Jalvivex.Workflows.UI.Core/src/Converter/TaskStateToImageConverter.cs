/*
 * Maps a WorkflowTaskStatus to a status icon loaded from this assembly's resources. Any other
 * value, or a status with no case, gets a blank icon. Convert handles single bindings. The array
 * overload uses the first element that is a WorkflowTaskStatus and ignores the rest. Each call
 * builds new BitmapImage objects, including the blank one even when a status icon is returned.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using Jalvivex.Workflows.Contracts.Enums;

namespace Jalvivex.Workflows.UI.Core.Converter;

public sealed class TaskStateToImageConverter : MarkupExtension, IValueConverter
{
    #region IValueConverter Members

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Built before the type check so one object covers both non-status values and statuses
        // without a case.
        BitmapImage imageState = new(new(@"/Jalvivex.Workflows.UI.Core;component/Assets/Icons/blank.png", UriKind.Relative));

        if (value is WorkflowTaskStatus state)
        {
            switch (state)
            {
                case WorkflowTaskStatus.Error:
                    return new BitmapImage(new(@"/Jalvivex.Workflows.UI.Core;component/Assets/Icons/alert-sign.png", UriKind.Relative));
                case WorkflowTaskStatus.Completed:
                    return new BitmapImage(new(@"/Jalvivex.Workflows.UI.Core;component/Assets/Icons/done2.png", UriKind.Relative));
                case WorkflowTaskStatus.Running:
                    return new BitmapImage(new(@"/Jalvivex.Workflows.UI.Core;component/Assets/Icons/progress.png", UriKind.Relative));
                case WorkflowTaskStatus.Cancelled:
                    return new BitmapImage(new(@"/Jalvivex.Workflows.UI.Core;component/Assets/Icons/prohibition.png", UriKind.Relative));
                case WorkflowTaskStatus.Waiting:
                    return new BitmapImage(new Uri(@"/Jalvivex.Workflows.UI.Core;component/Assets/Icons/clockwise.png", UriKind.Relative));
                // Skipped shows the same alert icon as Error.
                case WorkflowTaskStatus.Skipped:
                    return new BitmapImage(new Uri(@"/Jalvivex.Workflows.UI.Core;component/Assets/Icons/alert-sign.png", UriKind.Relative));
            }
            // Reached for a status value that no case lists, such as an undefined number cast to
            // the enum.
            return imageState;
        }

        return imageState;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Returns true only for Visibility.Visible. No image is mapped back to a status.
        return value is Visibility visibility && visibility == Visibility.Visible;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }

    #endregion

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        BitmapImage imageState = new(new(@"/Jalvivex.Workflows.UI.Core;component/Assets/Icons/blank.png", UriKind.Relative));

        // Values are scanned in order. The first WorkflowTaskStatus decides the result, even one
        // with no case, so later elements are never examined.
        foreach (object value in values)
        {
            if (value is WorkflowTaskStatus state)
            {
                switch (state)
                {
                    case WorkflowTaskStatus.Error:
                        return new BitmapImage(new(@"/Jalvivex.Workflows.UI.Core;component/Assets/Icons/alert-sign.png", UriKind.Relative));
                    case WorkflowTaskStatus.Completed:
                        return new BitmapImage(new(@"/Jalvivex.Workflows.UI.Core;component/Assets/Icons/done2.png", UriKind.Relative));
                    case WorkflowTaskStatus.Running:
                        return new BitmapImage(new(@"/Jalvivex.Workflows.UI.Core;component/Assets/Icons/progress.png", UriKind.Relative));
                    case WorkflowTaskStatus.Cancelled:
                        return new BitmapImage(new(@"/Jalvivex.Workflows.UI.Core;component/Assets/Icons/prohibition.png", UriKind.Relative));
                    case WorkflowTaskStatus.Waiting:
                        return new BitmapImage(new(@"/Jalvivex.Workflows.UI.Core;component/Assets/Icons/clockwise.png", UriKind.Relative));
                    case WorkflowTaskStatus.Skipped:
                        return new BitmapImage(new(@"/Jalvivex.Workflows.UI.Core;component/Assets/Icons/alert-sign.png", UriKind.Relative));
                }
                return imageState;
            }
        }

        // An empty array, or one with no status element, yields the blank icon.
        return imageState;
    }
}
