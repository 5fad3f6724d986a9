/*
 * Binding converter that hides elements with no text: null, empty or non-string values give
 * Collapsed, and any other string gives Visible.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace FidoKeyManager.Views;

public class StringNullOrEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A non-string value becomes null here, so it is collapsed too.
        var s = value as string;
        return string.IsNullOrEmpty(s) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
}
