using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Move to Layer: the move goes on one named layer. Matches
/// <c>Sources/Viewer/layer-choice.js</c>.</summary>
internal static class LayerChoice
{
    public const string Title = "Move to Layer";
    public const string Placeholder = "No layer";
    public const string Move = "Move";
    public const string Cancel = "Cancel";
    public const string Label = "Layer";
    public const string Info =
        "The selected markups go on this layer; a new name makes a new layer. Leave it empty " +
        "for no layer. View ▸ Layers ▸ Layers Panel lists, shows and hides the layers.";

    /// <summary>The layer names in the document, for the box's dropdown. Matches
    /// <c>parseMoveToLayerNames</c>.</summary>
    public static IReadOnlyList<string> Names(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
        try
        {
            if (JsonNode.Parse(json) is not JsonArray array) return Array.Empty<string>();
            return array
                .Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "")
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }
        catch (System.Text.Json.JsonException) { return Array.Empty<string>(); }
    }

    /// <summary>The selection's one layer's name, or "" when the selection is mixed or layerless
    /// — the box then opens empty, which is what "no layer" means. Matches
    /// <c>selectionMarkupLayer</c>.</summary>
    public static string Initial(IEnumerable<string> selectedLayers)
    {
        var names = selectedLayers.Select(l => l.Trim()).Where(l => l.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        return names.Count == 1 ? names[0] : "";
    }

    /// <summary>The layers the selection's markups carry now, for the box's opening text.</summary>
    public static IEnumerable<string> LayersOf(IEnumerable<JsonObject> selected) =>
        selected.Select(Markup.Layer);
}
