using System.Globalization;
using System.Resources;

namespace BrateTix.Shared.Services.Localization;

/// <summary>
/// The program's texts in the current language (en-US or es-ES), from the Strings resources.
/// </summary>
public sealed class LocalizationService
{
    private static readonly ResourceManager Resources =
        new("BrateTix.Shared.Resources.Strings", typeof(LocalizationService).Assembly);

    private static CultureInfo _culture = CultureInfo.GetCultureInfo("en-US");

    public static LocalizationService Instance { get; } = new();

    public static string CurrentLanguage => _culture.Name;

    public static void SetLanguage(string language) => _culture = CultureInfo.GetCultureInfo(language);

    /// <summary>The text for <paramref name="key"/>, or "" when it has none.</summary>
    public static string GetString(string key) => Resources.GetString(key, _culture) ?? string.Empty;

    public static string Format(string key, params object?[] args) => string.Format(_culture, GetString(key), args);

    public string Get(string key) => GetString(key);
}
