using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Picture handling, separated out so the rules are pure.
///
/// A picture (JPEG, PNG, TIFF, HEIC, bitmaps, GIF) is shown as a
/// one-page PDF. Its untitled PDF goes in a fresh temporary folder
/// (<see cref="UntitledPath"/>), away from the picture's own folder.
/// </summary>
static class PictureDocs
{
    private static readonly string[] Extensions =
    [
        ".jpg", ".jpeg", ".jpe", ".png", ".heic", ".heif",
        ".tif", ".tiff", ".bmp", ".gif",
    ];

    public const string OpenFilter =
        "PDF drawings and pictures (*.pdf; *.jpg; *.png; *.tif)|*.pdf;*.jpg;*.jpeg;*.jpe;*.png;*.tif;*.tiff;*.bmp;*.gif" +
        "|PDF drawings (*.pdf)|*.pdf" +
        "|Pictures (*.jpg; *.png; *.tif)|*.jpg;*.jpeg;*.jpe;*.png;*.tif;*.tiff;*.bmp;*.gif" +
        "|All files (*.*)|*.*";

    public static IEnumerable<string> Patterns =>
        Extensions.Select(e => "*" + e);

    public static bool IsPicture(string path) =>
        Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>Where an opened picture's PDF goes: a fresh folder
    /// (a GUID name) under <paramref name="tempRoot"/>, the OS temp
    /// folder by default, with the picture's base name, so two
    /// pictures that share a file name never share an untitled
    /// ".pdf".</summary>
    public static string UntitledPath(string picture, string? tempRoot = null)
    {
        var dir = Path.Combine(tempRoot ?? Path.GetTempPath(), "Allelin-Pictures",
            Guid.NewGuid().ToString("N"));
        try { Directory.CreateDirectory(dir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The later write fails too, and reports it.
        }
        var stem = Path.GetFileNameWithoutExtension(picture);
        return Path.Combine(dir, (stem.Length > 0 ? stem : "Picture") + ".pdf");
    }

    /// <summary>The wire options for showing a picture: its file name
    /// and the default DPI, plus the DPI when known.</summary>
    public static JsonObject OpenOptions(string picture, double? dpi, int defaultDpi)
    {
        var options = new JsonObject
        {
            ["name"] = Path.GetFileName(picture),
            ["defaultDpi"] = defaultDpi,
        };
        if (dpi is { } v) options["dpi"] = v;
        return new JsonObject { ["picture"] = options };
    }

    /// <summary>The line a failed picture opening shows under its
    /// title, <see cref="UnreadableTitle"/>.</summary>
    public const string UnreadableBody = "It can't be read as a picture (JPEG, PNG or TIFF).";
    public static string UnreadableTitle(string picture) =>
        "Couldn't open “" + Path.GetFileName(picture) + "”";
}
