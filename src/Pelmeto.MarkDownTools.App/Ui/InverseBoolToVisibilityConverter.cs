using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>
/// Binds <c>true</c> to <see cref="Visibility.Collapsed"/> and <c>false</c> to <see cref="Visibility.Visible"/> – the inverse of the stock <see cref="BooleanToVisibilityConverter"/>.
/// </summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility visibility ? visibility != Visibility.Visible : false;
}
