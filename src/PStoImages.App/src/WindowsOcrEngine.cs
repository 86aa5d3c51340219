/*
 * Wraps the Windows.Media.Ocr recognizer behind IOcrEngine. Create picks a recognizer language.
 * When none can be made or creation throws, it returns an UnavailableOcrEngine carrying a message
 * for the user. RecognizeAsync decodes one PNG tile, recognizes it and flattens the result lines
 * into a single word list with pixel bounding boxes.
 */
using System.IO;
using System.Runtime.InteropServices;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Allelin;

/// <summary>The recognizer Windows ships.</summary>
internal sealed class WindowsOcrEngine : IOcrEngine
{
    readonly OcrEngine _engine;
    WindowsOcrEngine(OcrEngine engine) => _engine = engine;

    /// <summary>
    /// Shows the recognizer's language, for example "Windows OCR (en-US)".
    /// </summary>
    public string Name => $"Windows OCR ({_engine.RecognizerLanguage.LanguageTag})";

    /// <summary>Null: a created recognizer is available.</summary>
    public string? Unavailable => null;

    /// <summary>The recognizer for the user's languages, else for the first language Windows can recognize.
    /// Failing that, one that reports itself unavailable rather than throwing.</summary>
    public static IOcrEngine Create()
    {
        try
        {
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine is null)
            {
                // This is null when Windows lists no recognizer language, which leads to the
                // unavailable engine below.
                Language? language = System.Linq.Enumerable.FirstOrDefault(OcrEngine.AvailableRecognizerLanguages);
                if (language is not null) engine = OcrEngine.TryCreateFromLanguage(language);
            }
            return engine is not null
                ? new WindowsOcrEngine(engine)
                : new UnavailableOcrEngine("Windows has no text recognition language installed. "
                    + "Add a language in Settings ▸ Time & language ▸ Language & region (its optional features include Optical character recognition), then try again.");
        }
        catch (Exception ex) when (ex is COMException or TypeLoadException or PlatformNotSupportedException or InvalidCastException)
        {
            // Any of these four exceptions while creating the recognizer gives an unavailable
            // engine with this message.
            return new UnavailableOcrEngine("OCR needs Windows 10 19041 or later.");
        }
    }

    public async Task<IReadOnlyList<OcrPixelWord>> RecognizeAsync(byte[] png, CancellationToken cancel)
    {
        try
        {
            using var stream = new MemoryStream(png, writable: false);
            using var random = stream.AsRandomAccessStream();
            // Each awaited WinRT operation takes the token through AsTask. A cancellation surfaces
            // as OperationCanceledException, which none of the catch filters below matches, so it
            // passes through unchanged.
            var decoder = await BitmapDecoder.CreateAsync(random).AsTask(cancel);
            using var bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied).AsTask(cancel);
            // Oversized tiles are rejected here instead of being handed to the recognizer.
            if (bitmap.PixelWidth > OcrEngine.MaxImageDimension || bitmap.PixelHeight > OcrEngine.MaxImageDimension)
                throw new InvalidOperationException($"a tile is larger than Windows' OCR reads ({OcrEngine.MaxImageDimension} px)");

            var result = await _engine.RecognizeAsync(bitmap).AsTask(cancel);
            var words = new List<OcrPixelWord>();
            foreach (var line in result.Lines)
                foreach (var word in line.Words)
                {
                    var rect = word.BoundingRect;
                    // Word boxes are in the decoded bitmap's pixels, listed line by line in the
                    // order the recognizer returns them.
                    words.Add(new OcrPixelWord(word.Text, rect.X, rect.Y, rect.Width, rect.Height, null));
                }
            return words;
        }
        // The WinRT calls report their failures as a COMException.
        catch (COMException ex) { throw new InvalidOperationException(ex.Message, ex); }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or InvalidCastException or IOException)
        {
            // Callers then see these failures as one exception type, with the original kept as the
            // inner exception.
            throw new InvalidOperationException(ex.Message, ex);
        }
    }
}
