// Stands in for Windows.Media.Ocr (WinRT), which does not exist off Windows: recognition is handed to tesseract
// (Debian's tesseract-ocr). Without tesseract, creating an engine throws PlatformNotSupportedException.
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

/// <summary>Recognizes the text in a bitmap, in one language, by running tesseract.</summary>
public sealed class OcrEngine
{
    readonly string _code;

    OcrEngine(Language language, string code) => (RecognizerLanguage, _code) = (language, code);

    /// <summary>The largest width or height, in pixels, this engine reads: 10000. It keeps a bitmap to 400 MB,
    /// well inside tesseract's own limit of 32767 (it keeps coordinates in 16 bits), and above the program's 4096 px tiles.</summary>
    public static uint MaxImageDimension => 10000;

    /// <summary>The languages tesseract has data for (tesseract --list-langs), by tag.</summary>
    public static IReadOnlyList<Language> AvailableRecognizerLanguages => [.. Tesseract.Languages().Select(l => l.Language)];

    /// <summary>The language this engine recognizes.</summary>
    public Language RecognizerLanguage { get; }

    /// <summary>An engine for the language, or null when tesseract has no data for it. A tag with a region
    /// (en-US) is served by the language's own data (en) when there is none for the region.</summary>
    public static OcrEngine? TryCreateFromLanguage(Language language)
    {
        var languages = Tesseract.Languages();
        var tag = language.LanguageTag;
        var found = languages.FirstOrDefault(l => string.Equals(l.Language.LanguageTag, tag, StringComparison.OrdinalIgnoreCase));
        if (found.Code is null)
        {
            var primary = tag.Split('-')[0];
            found = languages.FirstOrDefault(l => string.Equals(l.Language.LanguageTag, primary, StringComparison.OrdinalIgnoreCase));
        }
        return found.Code is null ? null : new(found.Language, found.Code);
    }

    /// <summary>An engine for the user's language (the UI culture, then the culture, each then its parents),
    /// or null when tesseract has data for none of them.</summary>
    public static OcrEngine? TryCreateFromUserProfileLanguages()
    {
        var languages = Tesseract.Languages();
        foreach (var culture in new[] { CultureInfo.CurrentUICulture, CultureInfo.CurrentCulture })
            for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
                foreach (var (code, language) in languages)
                    if (string.Equals(language.LanguageTag, c.Name, StringComparison.OrdinalIgnoreCase))
                        return new(language, code);
        return null;
    }

    /// <summary>The words tesseract finds in the bitmap, in lines, with their boxes in the bitmap's pixels.
    /// A transparent bitmap is read as if it lay on white. Tesseract's failures end the operation with a COMException.</summary>
    public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => new AsyncOperation<OcrResult>(cancel =>
    {
        var png = Path.Combine(Path.GetTempPath(), $"allelin-ocr-{Guid.NewGuid():N}.png");
        try
        {
            using (var flat = new Bitmap(bitmap.PixelWidth, bitmap.PixelHeight, PixelFormat.Format24bppRgb))
            {
                using (var graphics = System.Drawing.Graphics.FromImage(flat))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImage(bitmap.Bitmap, new Rectangle(0, 0, flat.Width, flat.Height));
                }
                flat.Save(png, ImageFormat.Png);
            }
            var (exit, output, error) = Tesseract.Run($"\"{png}\" stdout -l {_code} tsv", cancel);
            if (exit != 0) throw new COMException($"tesseract failed ({exit}): {error.Trim()}", unchecked((int)0x80004005));
            return Tesseract.Parse(output);
        }
        finally
        {
            File.Delete(png);
        }
    });
}

/// <summary>What an engine found: its lines in reading order.</summary>
public sealed class OcrResult
{
    internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;

    public IReadOnlyList<OcrLine> Lines { get; }
}

/// <summary>One line of text: its words, left to right.</summary>
public sealed class OcrLine
{
    internal OcrLine(IReadOnlyList<OcrWord> words) => Words = words;

    public IReadOnlyList<OcrWord> Words { get; }
}

/// <summary>One word and its box, in the bitmap's pixels.</summary>
public sealed class OcrWord
{
    internal OcrWord(string text, Rect boundingRect) => (Text, BoundingRect) = (text, boundingRect);

    public string Text { get; }
    public Rect BoundingRect { get; }
}
