/*
 * Chooses a brush for a mode selector from a boolean selected state and a mode name given as the
 * converter parameter, for one-way bindings only.
 */
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace lc4.Views.Converters;

public sealed class ModeToBrushConverter : IValueConverter
{
    /// <summary>
    /// The brushes are static, so every converter instance returns the same shared objects, and the
    /// live and playback pairs hold identical colours.
    /// </summary>
    private static readonly SolidColorBrush LiveSelectedBrush    = new(Windows.UI.Color.FromArgb(255, 252, 235, 235));
    private static readonly SolidColorBrush LiveUnselectedBrush  = new(Windows.UI.Color.FromArgb(255, 136, 135, 128));
    private static readonly SolidColorBrush PlaybackSelectedBrush   = new(Windows.UI.Color.FromArgb(255, 252, 235, 235));
    private static readonly SolidColorBrush PlaybackUnselectedBrush = new(Windows.UI.Color.FromArgb(255, 136, 135, 128));

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Anything other than a boolean true, including null, counts as unselected.
        bool isSelected = value is bool b && b;
        // A missing or non-string parameter is treated as "Live".
        var paramString = parameter as string ?? "Live";

        if (paramString == "Live")
        {
            return isSelected ? LiveSelectedBrush : LiveUnselectedBrush;
        }
        else if (paramString == "Playback")
        {
            return isSelected ? PlaybackSelectedBrush : PlaybackUnselectedBrush;
        }

        // Unknown mode names get the unselected live brush.
        return LiveUnselectedBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
