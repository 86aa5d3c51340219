using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Current options for Stamp every page, output of the open-drawing script panel
/// and input to the recorded stampAll step.
/// </summary>
internal sealed class StampAllOptions
{
    public static readonly IReadOnlyList<(string title, string key)> Positions = new[]
    {
        ("Same place as the selected stamp", "same"),
        ("Bottom right", "bottomRight"),
        ("Bottom left", "bottomLeft"),
        ("Top right", "topRight"),
        ("Top left", "topLeft"),
        ("Centre", "centre")
    };

    public static readonly IReadOnlyList<(string title, double points)> Margins = new[]
    {
        ("¼ in", 18.0), ("½ in", 36.0), ("1 in", 72.0), ("2 in", 144.0)
    };

    public int Position { get; set; } = 1; // into Positions; "same" from the selected stamp

    public int Margin { get; set; } = 1; // into Margins

    public string PositionKey => Positions[Math.Clamp(Position, 0, Positions.Count - 1)].key;

    public double MarginPoints =>
        Margins[Math.Clamp(Margin, 0, Margins.Count - 1)].points;

    /// <summary>Records where a stamp came from, before the dialogue is opened for it.</summary>
    public void Source(bool fromSelected)
    {
        if (!fromSelected && Position == 0) Position = 1;
    }

    /// <summary>True when a corner with some distance to it is chosen.</summary>
    public bool MarginEnabled => Position > 0 && PositionKey != "centre";

    /// <summary>The options as a page entry, over the chosen pages.</summary>
    public JsonObject ToPage(IEnumerable<int> pages) => new()
    {
        ["pages"] = PageOps.Indexes(pages),
        ["position"] = PositionKey,
        ["margin"] = MarginPoints
    };

    /// <summary>The options as a stored record, naming the stamp used.</summary>
    public JsonObject ToStored(string stamp) => new()
    {
        ["stamp"] = stamp,
        ["position"] = PositionKey,
        ["margin"] = MarginPoints
    };

    public static StampAllOptions FromStored(JsonObject? o, bool hasSelected)
    {
        var options = new StampAllOptions();
        string? position = PageTools.Str(o?["position"]);
        int saved = 1;
        for (int i = 1; i < Positions.Count; i++)
            if (Positions[i].key == position) saved = i;
        options.Position = hasSelected ? 0 : saved;
        double margin = PageTools.Num(o?["margin"], 36);
        options.Margin = 1;
        for (int i = 0; i < Margins.Count; i++)
            if (Math.Abs(Margins[i].points - margin) < 0.01) options.Margin = i;
        return options;
    }

    /// <summary>The title to show for a selected stamp from its markup JSON, for Stamp every page.</summary>
    public static string SelectedTitle(JsonObject markup)
    {
        string title = (markup["stamp"] as JsonObject)?["title"] is JsonValue t &&
                t.TryGetValue<string>(out var stamped) && stamped.Length > 0 ? stamped
            : PageTools.Str(markup["subject"]) is { Length: > 0 } subject ? subject
            : "Stamp";
        return "The selected stamp: " + title;
    }

    /// <summary>True when the selected markup is one that can be stamped.</summary>
    public static bool IsStamp(JsonObject? markup) =>
        markup is not null && PageTools.Str(markup["type"]) switch
        {
            "stamp" => true,
            "snapshot" => markup["signature"] is null &&
                (markup["image"] as JsonValue)?.TryGetValue<string>(out var i) == true && i.Length > 0,
            "placed" => (markup["placed"] as JsonObject)?["stamp"] is JsonValue v &&
                v.TryGetValue<bool>(out bool isStamp) && isStamp,
            _ => false
        };

    /// <summary>The source for a stamp on this device, named as the library names it.</summary>
    public static JsonObject SourceFor(string id) => new() { ["id"] = id };

    /// <summary>The source for a stamp shared from elsewhere.</summary>
    public static JsonObject SourceForEntry(string entryJson) =>
        new() { ["entry"] = JsonNode.Parse(entryJson) };

    /// <summary>How many stamps the recorded action added.</summary>
    public static int Added(JsonElement value) =>
        PageTools.Int((PageTools.Node(value) as JsonObject)?["added"], 0);
}
