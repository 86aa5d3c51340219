using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// Access keys for two-level run-on menus. Windows' rule: two items can't share a letter (the second
/// triggers the first), and one can't lose its own. But a letter run on from another word ("and", "See")
/// is a fine key - so when a top-level item's own letters are taken, the key can go on an adjacent word
/// already in the menu, and that item opens the menu it always did. A menu resolves a key against its own
/// items alone, so this costs nothing anywhere else.
/// </summary>
static class MenuAccessKeys
{
    /// <summary>The item's access key (shown underlined), or null.</summary>
    public static char? Current(string text)
    {
        for (var i = 0; i < text.Length - 1; i++)
            if (text[i] == '&')
            {
                if (text[i + 1] == '&') { i++; continue; }

                return char.ToUpperInvariant(text[i + 1]);
            }

        return null;
    }

    /// <summary>The label without its access key.</summary>
    public static string Strip(string text)
    {
        for (var i = 0; i < text.Length - 1; i++)
            if (text[i] == '&')
            {
                if (text[i + 1] == '&') { i++; continue; }

                return text.Remove(i, 1);
            }

        return text;
    }

    /// <summary>
    /// The label with <paramref name="key"/> as its access key: the item keeps it when it already
    /// carries it, otherwise it goes on the first letter that can take it.
    /// </summary>
    public static string Insert(string text, char key) =>
        Current(text) != null ? text
        : Candidates(text).FirstOrDefault(i => char.ToUpperInvariant(text[i]) == char.ToUpperInvariant(key), -1) is >= 0 and var at
            ? text.Insert(at, "&")
            : text;

    /// <summary>
    /// Letters that carry an access key well, best first: the start of a word outranks one run on from
    /// another ("Rotate _R_ight" over "Remo_v_e"). An '&amp;' already in the text is stepped past together
    /// with the character after it.
    /// </summary>
    private static IEnumerable<int> Candidates(string text)
    {
        var wordStart = new List<int>();
        var runOn = new List<int>();
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '&') { i++; continue; }
            if (!char.IsLetterOrDigit(text[i])) continue;

            (i == 0 || !char.IsLetterOrDigit(text[i - 1]) && text[i - 1] != '\'' ? wordStart : runOn).Add(i);
        }
        return wordStart.Concat(runOn);
    }

    /// <summary>Give every item that lost its key somewhere in the same menu. Items that kept theirs, or
    /// that have nothing free to show, are untouched.</summary>
    public static List<(ToolStripItem Item, char Key)> Assign(ToolStripItemCollection items)
    {
        var used = new HashSet<char>();
        var assigned = new List<(ToolStripItem, char)>();
        var lost = new List<ToolStripMenuItem>();

        foreach (var item in items.OfType<ToolStripMenuItem>())
        {
            var text = item.Text ?? "";
            if (text.Length == 0) continue;

            if (Current(text) is { } key && used.Add(key))
                assigned.Add((item, key));
            else
                lost.Add(item);
        }

        foreach (var item in lost)
        {
            var text = Strip(item.Text ?? "");
            var i = Candidates(text).FirstOrDefault(i => !used.Contains(char.ToUpperInvariant(text[i])), -1);

            if (i < 0)
            {
                item.Text = text; // nothing free on it: no key beats pretending
                continue;
            }

            var key = char.ToUpperInvariant(text[i]);
            used.Add(key);
            item.Text = text.Insert(i, "&");
            assigned.Add((item, key));
        }

        return assigned;
    }
}
