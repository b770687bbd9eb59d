using System.Globalization;

namespace lc4.Services;

/// <summary>
/// The language the UI is shown in (dates in notifications, the language of the version page).
/// </summary>
public static class CurrentUILanguage
{
    public static CultureInfo Culture => CultureInfo.CurrentUICulture;

    public static bool IsJapanese => Culture.TwoLetterISOLanguageName == "ja";
}
