using Microsoft.UI.Xaml.Data;

namespace lc4.Views.CameraPopup.Settings;

/// <summary>
/// Binds an int view-model property to a double control value (NumberBox, Slider); the value
/// comes back rounded, and NaN (an emptied NumberBox) as 0.
/// </summary>
public class IntToDoubleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        System.Convert.ToDouble(value);

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        value is double d && !double.IsNaN(d) ? (int)Math.Round(d) : 0;
}
