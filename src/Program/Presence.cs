using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// Other people on the file: who they are, which page they are on, and how the presence strip draws and hit-tests them.
/// </summary>
internal static class Presence
{
    /// <summary>Places on the strip; where there are more people, the last place becomes a "+N" for the rest.</summary>
    public const int MaxShown = 5;
    public const double CircleSize = 18;
    public const double CircleStep = 16;
    public const double Ring = 1.5;
    public const double PillGap = 3;
    public const double PillPadding = 10;
    public const double PillShrink = 2;
    public const double InitialsPoints = 8;
    public const double PillPoints = 9.5;
    public const double IdleAlpha = 0.55;
    public const double IdleTextAlpha = 0.8;
    public const string Ink = "#16181D";

    public static readonly string FallbackColour = Theme.For(false).Accent;

    /// <param name="response">
    /// A presence message whose "clients" array lists the people on the file; entries without a client id are skipped.
    /// </param>
    public static IReadOnlyList<Collaborator> Parse(JsonElement response)
    {
        if (response.ValueKind != JsonValueKind.Object ||
            !response.TryGetProperty("clients", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
            return Array.Empty<Collaborator>();

        List<Collaborator> people = new();
        foreach (JsonElement entry in list.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object
                || !entry.TryGetProperty("client", out JsonElement identity)
                || identity.ValueKind != JsonValueKind.String) continue;
            string name = PageMessage.Str(entry, "name");
            people.Add(new Collaborator(
                identity.GetString() ?? "",
                name.Length > 0 ? name : "Someone",
                Math.Max(0, PageMessage.Int(entry, "page")),
                NormalizeColour(PageMessage.Str(entry, "colour")) ?? FallbackColour,
                PageMessage.Bool(entry, "idle"),
                PageMessage.Strings(entry, "selection")));
        }
        return people;
    }

    /// <summary>A colour as "#RRGGBB", or <c>null</c> where the text is no colour.</summary>
    public static string? NormalizeColour(string? hex)
    {
        if (hex is null || Theme.Rgb(hex) is not var (r, g, b)) return null;
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>The avatar's letter(s): first and last initial of a multi-word name, otherwise the first one or two letters.</summary>
    public static string Initials(string name)
    {
        static string First(string s, int n)
        {
            var e = StringInfo.GetTextElementEnumerator(s);
            var b = new StringBuilder();
            for (int i = 0; i < n && e.MoveNext(); i++) b.Append(e.Current);
            return b.ToString();
        }
        string[] words = name.Split(new[] { ' ', '.', '-' }, StringSplitOptions.RemoveEmptyEntries);
        string text = words.Length >= 2 ? First(words[0], 1) + First(words[^1], 1)
                    : words.Length == 1 ? First(words[0], 2) : "?";
        return text.ToUpperInvariant();
    }

    /// <summary>Whether ink goes on the given background: its relative luminance is above 0.36.</summary>
    public static bool InkOn(string colour)
    {
        double Lin(byte v) { double c = v / 255d; return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }
        if (Theme.Rgb(colour) is not var (r, g, b)) return false;
        return 0.2126 * Lin(r) + 0.7152 * Lin(g) + 0.0722 * Lin(b) > 0.36;
    }

    /// <summary>Who is shown of <paramref name="clients"/>: nobody unless both switches are on.</summary>
    public static IReadOnlyList<Collaborator> Visible(IReadOnlyList<Collaborator> clients, bool show, bool pro)
        => show && pro ? clients : Array.Empty<Collaborator>();

    /// <summary>The people the strip draws as circles: all of them, or one fewer than <see cref="MaxShown"/> where the rest fold into "+N".</summary>
    public static IReadOnlyList<Collaborator> Shown(IReadOnlyList<Collaborator> people)
        => people.Take(people.Count > MaxShown ? MaxShown - 1 : MaxShown).ToList();

    public static int Extra(IReadOnlyList<Collaborator> people) => people.Count - Shown(people).Count;
    public static string ExtraText(int extra) => "+" + extra.ToString(CultureInfo.InvariantCulture);
    public static string SheetName(string label, int page) => !string.IsNullOrEmpty(label) ? label : "Sheet " + (page + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>The roster as the pill's tooltip: one line a person, "(idle)" only where it means something.</summary>
    public static string Summary(IReadOnlyList<Collaborator> people, Func<int, string> sheetName)
        => string.Join("\n", people.Select(p =>
               p.Name + " — " + sheetName(p.Page) + (p.Idle ? " (idle)" : "")));

    /// <summary>Who has which annotation selected, keyed by annotation name; where several have the same one, the first keeps it.</summary>
    public static IReadOnlyDictionary<string, PresenceDot> Dots(IReadOnlyList<Collaborator> people)
    {
        Dictionary<string, PresenceDot> dots = new();
        foreach (Collaborator client in people)
            foreach (string name in client.Selection) dots.TryAdd(name, new PresenceDot(client.Colour, client.Name));
        return dots;
    }

    /// <returns>The page a click on the avatar should bring you to, or <c>null</c> where following does nothing:
    /// they are where you are, or their page is not in this file at all.</returns>
    public static int? GoToPage(Collaborator collaborator, int currentPage, int pageCount)
        => collaborator.Page == currentPage || collaborator.Page >= Math.Max(pageCount, 1) ? null : collaborator.Page;

    /// <summary>The horizontal origin of circle <paramref name="i"/> (overlap included).</summary>
    public static double CircleLeft(int i) => 0.75 + i * CircleStep;

    public static double Width(IReadOnlyList<Collaborator> people, double pillTextWidth)
    {
        if (people.Count == 0) return 0;
        int shown = Shown(people).Count;
        return CircleSize + CircleStep * Math.Max(0, shown - 1)
             + (Extra(people) > 0 ? PillGap + pillTextWidth + PillPadding : 0) + Ring;
    }

    /// <summary>Where the "+N" capsule's left edge is.</summary>
    public static double PillLeft(IReadOnlyList<Collaborator> people)
        => CircleLeft(Shown(people).Count - 1) + CircleSize + PillGap;

    /// <summary>Which drawn circle is under the point, on a strip <paramref name="height"/> tall (-1 for none; the count of circles for the "+N").</summary>
    public static int HitIndex(IReadOnlyList<Collaborator> people, double x, double y, double height)
    {
        int people2 = Shown(people).Count, i;
        double r = CircleSize / 2, top = (height - CircleSize) / 2;
        for (i = 0; i < people2; i++)
        {
            double dx = x - (CircleLeft(i) + r), dy = y - (top + r);
            if (dx * dx + dy * dy <= r * r) return i;
        }
        return people2 < people.Count && x > CircleLeft(people2 - 1) + CircleSize ? people2 : -1;
    }
}
