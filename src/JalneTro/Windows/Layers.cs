namespace Allelin;

using System.Linq;

/// <summary>How the layers panel lists its rows.</summary>
internal static class Layers
{
    /// <summary>The PDF's own layers first, then the others, each group in the order given.</summary>
    public static IReadOnlyList<LayerInfo> Ordered(IEnumerable<LayerInfo> layers)
    {
        var list = layers.ToList();
        return list.Where(l => l.IsPdf).Concat(list.Where(l => !l.IsPdf)).ToList();
    }

    /// <summary>
    /// A row's text: three spaces of indent per level (at most eight levels), then the trimmed name,
    /// or the id when the name is blank.
    /// </summary>
    public static string Label(LayerInfo layer)
        => new string(' ', 3 * Math.Clamp(layer.Depth, 0, 8))
           + (layer.Name.Trim().Length > 0 ? layer.Name.Trim() : layer.Id);
}
