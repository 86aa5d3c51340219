/*
 * Adapts the static AppSettings store to the standards applier's IStandardsTarget, so applied
 * standards land in the same keys the settings page writes. Each member forwards to AppSettings,
 * converting the scale and tool chest between JSON objects and their stored forms.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// The seat, as the applier sees it: the same keys the settings page writes.
internal sealed class AppSettingsStandardsTarget : IStandardsTarget
{
    public JsonObject? ToolStyle(string tool) => AppSettings.ToolStyle(tool);
    public void SetToolStyle(string tool, JsonObject style) => AppSettings.SetToolStyle(tool, style);

    public JsonObject? DefaultScale => AppSettings.DefaultScaleValue.ToJson();

    // Which preset a scale object is, and its precision kept alongside.
    public void SetDefaultScale(JsonObject scale)
    {
        ScalePreset? p = Standards.PresetFor(scale);
        // A scale that matches no preset is ignored entirely, so neither the scale name nor the
        // precision changes.
        if (p is null) return;
        AppSettings.DefaultScale = p.Name;
        // A missing, non-numeric or negative precision leaves the stored precision as it was.
        if (Styles.Number(scale["precision"]) is { } pr && pr >= 0) AppSettings.DefaultPrecision = pr;
    }

    public void SetDepthUnit(string unit)
    {
        // With no positive depth stored, the unit is not written.
        if (AppSettings.VolumeDepth > 0) AppSettings.SetVolumeDepth(AppSettings.VolumeDepth, unit);
    }

    public List<JsonObject> ToolChest
    {
        get
        {
            var list = new List<JsonObject>();
            foreach (string entry in AppSettings.ToolChestEntries)
            {
                // Entries that are invalid JSON or not objects are skipped, so one bad entry
                // doesn't drop the rest.
                try { if (JsonNode.Parse(entry) is JsonObject o) list.Add(o); }
                catch (JsonException) { }
            }
            return list;
        }
        set => AppSettings.SetToolChestEntries(value.Select(e => e.ToJsonString()));
    }
}
