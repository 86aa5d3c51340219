/*
 * Builds a drop-down of preset names and maps the user's pick back to the matching preset object.
 * A second helper disables a set of controls and gives each the lock tooltip. When not locked, a
 * "Custom" entry comes first, so list indices are offset by one from the preset list.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>A “Preset ▾” drop-down for the Markups settings rows.</summary>
internal static class StandardsPresetPopup
{
    /// <summary>Returns null when the organisation shipped no presets for this kind.</summary>
    public static ComboBox? Make(List<JsonObject> presets, bool locked, ToolTip tips, Action<JsonObject?> choose, bool legends = false)
    {
        // No combo is built for an empty preset list, so callers must handle the null result.
        if (presets.Count == 0) return null;
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(220) };
        if (!locked) combo.Items.Add("Custom");
        foreach (var preset in presets) combo.Items.Add(Markup.Text(preset, "name")!);
        combo.AccessibleName = legends ? "Template" : "Preset";
        tips.SetToolTip(combo, locked ? Standards.LockTip
            : legends ? StandardsText.TemplatesTip(Standards.SourceName) : StandardsText.PresetsTip(Standards.SourceName));
        combo.SelectedIndexChanged += (_, _) =>
        {
            // Example: unlocked, picking index 2 yields preset 1. Picking "Custom" (index 0)
            // yields -1, so choose receives null.
            int index = combo.SelectedIndex - (locked ? 0 : 1);
            choose(index >= 0 && index < presets.Count ? presets[index] : null);
        };
        return combo;
    }

    public static void Lock(IEnumerable<Control> controls, ToolTip tips)
    {
        foreach (var item in controls)
        {
            item.Enabled = false;
            tips.SetToolTip(item, Standards.LockTip);
        }
    }
}
