/*
 * Turns a bound resource key into its localized string through the app's resource service, for
 * one-way bindings.
 */
using Microsoft.UI.Xaml.Data;

namespace lc4.Views.Converters;

public class ResourceKeyToLocalizationConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is string key && !string.IsNullOrEmpty(key))
        {
            // A null lookup result shows the raw key instead.
            return Services.Resources.GetString(key) ?? key;
        }
        // Null, empty and non-string values show as an empty string.
        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
