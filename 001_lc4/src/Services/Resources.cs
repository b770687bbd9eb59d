using Microsoft.Windows.ApplicationModel.Resources;

namespace lc4.Services;

/// <summary>
/// Localized strings of Strings/&lt;lang&gt;/Resources.resw (the default "Resources" map), as LocExtension reads them.
/// </summary>
public static class Resources
{
    private static readonly Lazy<ResourceLoader> _loader = new(() => new ResourceLoader());

    public static string GetString(string key) => _loader.Value.GetString(key);
}
