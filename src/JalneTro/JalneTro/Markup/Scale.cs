using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A scale annotation on a page. Maps a distance measured on the page onto the real-world
/// distance it stands for.
/// </summary>
/// <param name="Kind">The kind of scale.</param>
/// <param name="PageUnit">The unit PageLength is in.</param>
/// <param name="PageLength">How much page one span covers, in PageUnit.</param>
/// <param name="WorldUnit">The unit WorldLength is in.</param>
/// <param name="WorldLength">How many real <c>WorldUnit</c> one span covers.</param>
/// <param name="Precision">Precision used when measurements are displayed.</param>
/// <param name="Display">How measurements are displayed: mm, ftin or decimalFt. <c>null</c> when not set.</param>
/// <param name="Name">Names the scale. <c>null</c> or empty falls back to a generated <see cref="Label"/>.</param>
internal sealed record Scale(string Kind, string PageUnit, double PageLength,
    string WorldUnit, double WorldLength, double Precision, string? Display, string? Name)
{
    /// <summary>
    /// A field the author supplied wins and a field they left out keeps the fallback's
    /// value. Hand-edited JSON has to keep working.
    /// </summary>
    public static Scale FromJson(JsonNode? node, Scale fallback)
    {
        if (node is not JsonObject o)
        {
            return fallback;
        }

        string Text(string key, string or)
        {
            return o[key] is JsonValue v && v.TryGetValue<string>(out var value) && value.Length > 0
                ? value
                : or;
        }
        double Num(string key, double or)
        {
            return Styles.Number(o[key]) is double n ? n : or;
        }

        return new Scale(
            Text("kind", fallback.Kind),
            Text("pageUnit", fallback.PageUnit),
            Num("pageLength", fallback.PageLength),
            Text("worldUnit", fallback.WorldUnit),
            Num("worldLength", fallback.WorldLength),
            Num("precision", fallback.Precision),
            // Null is a real choice here, so an explicit null has to stay null.
            // Only an absent key keeps the fallback.
            !o.ContainsKey("display") ? fallback.Display :
                (o["display"] is JsonValue d && d.TryGetValue<string>(out var du) ? du : null),
            !o.ContainsKey("name") ? fallback.Name :
                (o["name"] is JsonValue n && n.TryGetValue<string>(out var nu) ? nu : null));
    }

    public JsonObject ToJson()
    {
        // "display" and "name" only when there is one, so an unset value round-trips unchanged.
        var json = new JsonObject { ["kind"] = Kind, ["pageUnit"] = PageUnit, ["pageLength"] = PageLength, ["worldUnit"] = WorldUnit, ["worldLength"] = WorldLength, ["precision"] = Precision };

        if (Display != null)
        {
            json["display"] = Display;
        }

        if (Name != null)
        {
            json["name"] = Name;
        }

        return json;
    }

    public string Label => Name is { Length: > 0 }
        ? Name
        : Measure.Number(PageLength, 4) + " " + PageUnit + " = " + Measure.Number(WorldLength, 4) + " " + WorldUnit;
}

/// <summary>
/// A library entry from styles.json's "scalePresets".
/// </summary>
internal sealed record ScalePreset(string Name, string Kind, string PageUnit, double PageLength,
    string WorldUnit, double WorldLength)
{
    /// <summary>
    /// Builds a scale from this preset, picking the display that matches its kind.
    /// </summary>
    public Scale ToScale(double precision)
    {
        return new Scale(Kind, PageUnit, PageLength, WorldUnit, WorldLength, precision,
            Kind switch { "architectural" => "ftin", "engineering" => "decimalFt", _ => "mm" },
            Name);
    }

    public override string ToString()
    {
        return Name;
    }
}
