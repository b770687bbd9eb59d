/*
 * Markup extension that returns the localized resource string for the Key set in XAML.
 */
using Microsoft.UI.Xaml.Markup;
using lc4.Services;

namespace lc4.Views.Converters;

public class LocExtension : MarkupExtension
{
    /// <summary>
    /// One static loader is shared by every use of the extension.
    /// </summary>
    private static readonly Microsoft.Windows.ApplicationModel.Resources.ResourceLoader _loader
        = new();

    public string Key { get; set; } = string.Empty;

    protected override object ProvideValue()
    {
        return _loader.GetString(Key);
    }
}
