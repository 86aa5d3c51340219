using System.Globalization;
using System.Linq;

namespace Allelin
{
    /// <summary>
    /// The text-editing settings the shell pushes into the page: whether spelling is checked
    /// and which dictionary it goes by.
    /// </summary>
    internal static class EditingOptions
    {
        /// <summary>The script that applies the given setting and language; English when no language is left.</summary>
        public static string Script(bool spellcheck, string lang)
        {
            string tag = new(((lang ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-')).ToArray());
            return $"window.allelin.setEditingOptions({{ spellcheck: {(spellcheck ? "true" : "false")}, lang: \"{(tag.Length == 0 ? "en" : tag)}\" }}); 0";
        }

        public static string Script() => Script(AppSettings.CheckSpelling, CultureInfo.CurrentUICulture.Name);
    }
}
