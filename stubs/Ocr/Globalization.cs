// Stands in for Windows.Globalization.Language (WinRT), which does not exist off Windows: a language is its tag.
namespace Windows.Globalization;

/// <summary>A language, by its BCP 47 tag (en, de, zh-Hans).</summary>
public sealed class Language
{
    internal Language(string languageTag) => LanguageTag = languageTag;

    public string LanguageTag { get; }

    public override string ToString() => LanguageTag;
}
