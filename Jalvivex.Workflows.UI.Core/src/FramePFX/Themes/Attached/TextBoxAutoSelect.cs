using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FramePFX.Themes.Attached;

public static class TextBoxAutoSelect {
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled", typeof(bool), typeof(TextBoxAutoSelect), new PropertyMetadata(default(bool), PropertyChangedCallback));

    /// <summary>
    /// Runs on every value change, including a change to false, so the Loaded handler is added only
    /// when the property is turned on and removed when it is turned off.
    /// </summary>
    private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is Control control) {
            control.Loaded -= Handler;
            if ((bool) e.NewValue)
                control.Loaded += Handler;
        }
    }

    private static readonly RoutedEventHandler Handler = ControlOnLoaded;

    private static void ControlOnLoaded(object sender, RoutedEventArgs e) {
        if (sender is Control control) {
            control.Focus();
            if (control is TextBoxBase textBox) {
                textBox.SelectAll();
            }

            // Unsubscribing makes focus and select-all happen only on the first load, not when the
            // control is loaded again.
            control.Loaded -= Handler;
        }
    }

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    public static bool GetIsEnabled(DependencyObject element) => (bool) element.GetValue(IsEnabledProperty);
}
