namespace Talvivex.Utilities;

/// <summary>
/// UI language: System plus the eight supported languages.
/// </summary>
public enum AppLanguage
{
    /// <summary>
    /// System follows the OS language; the other values match locale entries such as sr and
    /// sr-cyrl.
    /// </summary>
    System,
    English,
    German,
    Spanish,
    French,
    Bosnian,
    Serbian,
    SerbianCyrillic,
    Croatian,
}
