using System.Globalization;

namespace Allelin;

/// <summary>
/// The appearance's values, in one place: the light and dark palettes, the hot colours markups
/// are drawn in, the motion curve and the way captions are written.
/// </summary>
internal static class Theme
{
    /// <summary>The light appearance: neutral greys with a cool cast, and one blue.</summary>
    public static readonly ThemePalette Light = new()
    {
        Canvas = "#F4F5F7",
        Surface = "#FFFFFF",
        Sunken = "#E9EBEE",
        Overlay = "#FFFFFF",
        Border = "#DADDE2",
        BorderSubtle = "#E6E8EB",
        BorderStrong = "#B4BAC3",
        Text = "#16181D",
        TextMuted = "#585E69",
        TextFaint = "#8B919B",
        Accent = "#2563C9",
        AccentTint = "#DCE6F7",
        AccentForeground = "#FFFFFF",
        Bar = "#2A2E35",
        BarForeground = "#F1F2F4",
        BarMuted = "#A6ACB6",
    };

    /// <summary>The dark appearance: the same greys turned down, faces lighter than the canvas,
    /// and the blue lifted so it reads on them; text on the accent is dark.</summary>
    private static readonly ThemePalette Dark = new()
    {
        Canvas = "#1E2024",
        Surface = "#272A2F",
        Sunken = "#17191C",
        Overlay = "#2E3137",
        Border = "#383C43",
        BorderSubtle = "#2F3237",
        BorderStrong = "#545A63",
        Text = "#E6E8EB",
        TextMuted = "#A8AEB7",
        TextFaint = "#7A808A",
        Accent = "#6EA1FF",
        AccentTint = "#2B3B58",
        AccentForeground = "#0D1524",
        Bar = "#141619",
        BarForeground = "#E6E8EB",
        BarMuted = "#8E949E",
    };

    public static ThemePalette For(bool dark) => dark ? Dark : Light;

    /// <summary>
    /// Allelin PDF's own hot colours, the swatches a markup is drawn in. Orange (1) and red (6)
    /// also mark warnings and errors in the dialogs; red is the default stroke.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, string Hex)> BuiltInHot =
    [
        ("Yellow", "#FFD426"),
        ("Orange", "#FF7A1A"),
        ("Green", "#2E9E4F"),
        ("Cyan", "#00A3C4"),
        ("Blue", "#2563C9"),
        ("Magenta", "#E5007D"),
        ("Red", "#E00000"),
        ("Black", "#16181D"),
    ];

    /// <summary>The hot colours offered now.</summary>
    public static IReadOnlyList<(string Name, string Hex)> Hot => BuiltInHot;

    // How far a hot colour's light tint goes toward white.
    private const double LightShare = 0.6;

    extension((string Name, string Hex) colour)
    {
        /// <summary>The colour's light tint, for fills that text is read over.</summary>
        public string Light => Rgb(colour.Hex) is var (r, g, b)
            ? Hex(Toward(r, 255, LightShare), Toward(g, 255, LightShare), Toward(b, 255, LightShare))
            : colour.Hex;
    }

    /// <summary>A "#RRGGBB" colour's channels, or <c>null</c> where the text is no such colour.</summary>
    public static (byte R, byte G, byte B)? Rgb(string? hex) =>
        Styles.Rgb(hex?.Trim()) is var (r, g, b) ? ((byte)r, (byte)g, (byte)b) : null;

    /// <summary>A text colour toned down the way the palette's muted text is: part of the way
    /// toward the canvas.</summary>
    public static Color MutedText(Color text) => Chrome.Mix(text, Chrome.Canvas, 0.35);

    /// <summary>A caption as it is shown: in capitals, which the caption font tracks out.</summary>
    public static string Caption(string text) => text.ToUpper(CultureInfo.CurrentCulture);

    /// <summary>
    /// The motion curve of the shell's transitions, the page's cubic-bezier(0.2, 0, 0, 1): quick
    /// off the mark and long to settle. Takes and gives 0..1.
    /// </summary>
    public static double Ease(double t)
    {
        if (!(t > 0)) return 0;
        if (t >= 1) return 1;

        // x(s) = 0.6·s·(1−s)² + s³ rises with s, so s is found by halving.
        double lo = 0, hi = 1, s = t;
        for (var i = 0; i < 32; i++)
        {
            s = (lo + hi) / 2;
            var x = 0.6 * s * (1 - s) * (1 - s) + s * s * s;
            if (x < t) lo = s; else hi = s;
        }
        return s * s * (3 - 2 * s);
    }

    private static byte Toward(byte from, byte to, double share) =>
        (byte)Math.Round(from + (to - from) * share, MidpointRounding.AwayFromZero);

    private static string Hex(byte r, byte g, byte b) =>
        string.Create(CultureInfo.InvariantCulture, $"#{r:X2}{g:X2}{b:X2}");
}
