/*
 * Shows an element only while the bound value is a non-empty string, and collapses it for null,
 * empty and non-string values.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace lc4.Views.Converters;

public class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Only one-way bindings are supported.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
