/*
 * Formats bound double values as text with a format string taken from the converter parameter, and
 * supports one-way bindings only.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace lc4.Views.Converters;

public class DoubleFormatConverter: IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is double d)
        {
            // With no string parameter the "F1" format applies, so 3.14159 becomes "3.1".
            string format = parameter as string ?? "F1";
            return d.ToString(format);
        }
        // Any other value shows its own text, and null shows an empty string.
        return value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
