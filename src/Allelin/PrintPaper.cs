namespace Allelin;

/// <summary>
/// A named paper size: its key, its title, its width and height, and the names it goes by.
/// </summary>
internal sealed record PrintPaperSize(string Key, string Title, double Width, double Height, params string[] Names)
{
    /// <summary>The title without its dimensions: "A3" of "A3 (…)".</summary>
    public string ShortTitle => Title.Split(" (")[0];
}

/// <summary>
/// A paper size the printer offers: its name, width and height.
/// </summary>
internal sealed record PrinterPaper(string Name, double Width, double Height);
