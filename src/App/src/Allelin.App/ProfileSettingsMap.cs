using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Maps the scoped settings onto the profile file's grouped shape and
/// back.
///
/// Every scoped setting is bound explicitly, so the profile says exactly what
/// its author meant and the boundary is visible in one place. A key on disk
/// that no binding claims is carried through untouched, so a profile written
/// by a newer app cannot be damaged by an older one.</summary>
internal static class ProfileSettingsMap
{
    private static readonly List<Binding> Bindings = new()
    {
        // Layout
        new(ProfileGroup.Layout, "sheetsPlacement",
            () => Str(AppSettings.SheetsPlacement),
            v => AppSettings.SheetsPlacement = PanelLayout.Placement(AsString(v))),
        new(ProfileGroup.Layout, "sidebarVisible",
            () => AppSettings.SidebarVisible, v => AppSettings.SidebarVisible = AsBool(v) ?? true),
        new(ProfileGroup.Layout, "inspectorVisible",
            () => AppSettings.PropertiesVisible, v => AppSettings.PropertiesVisible = AsBool(v) ?? true),
        new(ProfileGroup.Layout, "listVisible",
            () => AppSettings.MarkupsListVisible, v => AppSettings.MarkupsListVisible = AsBool(v) ?? true),
        new(ProfileGroup.Layout, "listGroupHeaders",
            () => AppSettings.ListGroupHeaders, v => AppSettings.ListGroupHeaders = AsBool(v) ?? true),
        new(ProfileGroup.Layout, "overlayPanels",
            () => Str(AppSettings.OverlayPanels), v => AppSettings.OverlayPanels = PanelLayout.Overlay(AsString(v))),
        new(ProfileGroup.Layout, "overlayPanelsBelow",
            () => AppSettings.OverlayPanelsBelow, v => AppSettings.OverlayPanelsBelow = PanelLayout.OverlayBelow(AsInt(v) ?? 0)),
        new(ProfileGroup.Layout, "toolPaletteVisible",
            () => AppSettings.ToolPaletteVisible, v => AppSettings.ToolPaletteVisible = AsBool(v) ?? false),
        new(ProfileGroup.Layout, "sidebarWidth",
            () => AppSettings.SidebarWidth, v => AppSettings.SidebarWidth = Width(AsInt(v), 220)),
        new(ProfileGroup.Layout, "inspectorWidth",
            () => AppSettings.PropertiesWidth, v => AppSettings.PropertiesWidth = Width(AsInt(v), 300)),
        new(ProfileGroup.Layout, "inspectorHeight",
            () => AppSettings.InspectorHeight, v => AppSettings.InspectorHeight = Width(AsInt(v), 300)),
        new(ProfileGroup.Layout, "listHeight",
            () => AppSettings.MarkupsListHeight, v => AppSettings.MarkupsListHeight = Width(AsInt(v), 200)),
        new(ProfileGroup.Layout, "thumbnailsPosition",
            () => Str(AppSettings.ThumbnailsPosition), v => AppSettings.ThumbnailsPosition = DockLayout.Thumbnails(AsString(v))),
        new(ProfileGroup.Layout, "toolbarPosition",
            () => Str(AppSettings.ToolbarPosition), v => AppSettings.ToolbarPosition = DockLayout.Toolbar(AsString(v))),
        new(ProfileGroup.Layout, "filmstripWidth",
            () => AppSettings.FilmstripWidth, v => AppSettings.FilmstripWidth = DockLayout.StoredWidth(AsInt(v) ?? 0)),
        new(ProfileGroup.Layout, "listShowModifiedBy",
            () => AppSettings.ListShowModifiedBy, v => AppSettings.ListShowModifiedBy = AsBool(v) ?? false),

        // Defaults
        new(ProfileGroup.Defaults, "toolDefaults", ReadToolDefaults, WriteToolDefaults),
        new(ProfileGroup.Defaults, "autosaveMinutes",
            () => AppSettings.AutosaveMinutes, v => AppSettings.AutosaveMinutes = AsInt(v) is >= 0 and var n ? n! : 2),
        new(ProfileGroup.Defaults, "compactAfter",
            () => AppSettings.CompactAfter, v => AppSettings.CompactAfter = AsInt(v) is >= 0 and var n ? n! : 25),
        new(ProfileGroup.Defaults, "ocrAutomatic",
            () => AppSettings.OcrAutomatic, v => AppSettings.OcrAutomatic = AsBool(v) ?? false),
        new(ProfileGroup.Defaults, "showWelcomeAtLaunch",
            () => AppSettings.ShowWelcomeAtLaunch, v => AppSettings.ShowWelcomeAtLaunch = AsBool(v) ?? true),
        new(ProfileGroup.Defaults, "invertDrawing",
            () => AppSettings.InvertDrawing, v => AppSettings.InvertDrawing = AsBool(v) ?? false),
        new(ProfileGroup.Defaults, "snap",
            () => AppSettings.Snap, v => AppSettings.Snap = AsBool(v) ?? true),
        new(ProfileGroup.Defaults, "snapSources",
            () => SnapModel.ToJson(AppSettings.SnapSources), v => AppSettings.SnapSources = SnapModel.FromJson(v)),
        new(ProfileGroup.Defaults, "openInTabs",
            () => AppSettings.OpenInTabs, v => AppSettings.OpenInTabs = AsBool(v) ?? true),

        // Units
        new(ProfileGroup.Units, "defaultScale", ReadDefaultScale, WriteDefaultScale),
        new(ProfileGroup.Units, "volumeDepth",
            () => AppSettings.VolumeDepth > 0 ? AppSettings.VolumeDepth : (JsonNode?)null, _ => { }),
        new(ProfileGroup.Units, "volumeDepthUnit",
            () => AppSettings.VolumeDepth > 0 ? Str(AppSettings.VolumeDepthUnit) : (JsonNode?)null, _ => { }),
    };

    private static JsonNode? Str(string s) => JsonValue.Create(s);

    private static string? AsString(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static bool? AsBool(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>A whole number from a JSON value, whatever the spelling: 2,
    /// 2.0, "2" and -0.0 all come out as an int. Null for anything else, so a
    /// bad value reads as the fallback rather than as zero, and
    /// 2147483648 is treated as bad rather than wrapping.</summary>
    private static int? AsInt(JsonNode? n)
    {
        // Range-check as a double first: (int) of 2147483648.0 wraps to
        // -2147483648, which is a bigger one than anyone wanted.
        if (Styles.Number(n) is not { } d || !double.IsFinite(d)
            || Math.Abs(d) >= int.MaxValue)
        {
            return null;
        }

        return (int)Math.Round(d);
    }

    /// <summary>A stored pixel width, falling back to the app's own fallback
    /// when the value is absent, spelled as something that is not a number, or
    /// not a width at all (zero, negative). The panels can absorb what is left,
    /// but a zero-wide panel with a divider in it is a worse answer than an
    /// absent one.</summary>
    private static int Width(int? value, int fallback) =>
        value is > 20 and < 5000 ? value.Value : fallback;

    /// <summary>The settings a group's mapped keys cover — what a mapped
    /// section's inventory preview lists. Derived from the bindings rather
    /// than maintained as a second list.</summary>
    public static IReadOnlyList<string> MappedKeys(ProfileGroup group) =>
        Bindings.Where(b => b.Group == group).Select(b => b.Key).ToList();

    /// <summary>The scoped settings the profile supplies: one object per
    /// mapped group, each key present only where the setting holds a real
    /// value.</summary>
    public static JsonObject Read()
    {
        var root = new JsonObject();
        foreach (var g in ProfileGroups.SettingsGroups)
        {
            var section = new JsonObject();
            foreach (var b in Bindings.Where(b => b.Group == g))
            {
                if (b.Get() is { } v)
                {
                    section[b.Key] = v;
                }
            }

            root[ProfileGroups.Key(g)] = section;
        }

        return root;
    }

    public static void Write(ProfileGroup group, JsonObject values)
    {
        foreach (var b in Bindings.Where(b => b.Group == group))
        {
            b.Set(values[b.Key]);
        }

        if (group == ProfileGroup.Units)
        {
            WriteVolumeDepth(values);
        }
    }

    /// <summary>The per-tool defaults as a JSON object keyed by tool name, or
    /// null when no tool has one saved.</summary>
    private static JsonNode? ReadToolDefaults()
    {
        var root = new JsonObject();
        foreach (var tool in AppSettings.ToolDefaultTools)
        {
            if (AppSettings.ToolStyle(tool) is { Count: > 0 } style)
            {
                root[tool] = style.DeepClone();
            }
        }

        return root.Count == 0 ? null : root;
    }

    /// <summary>A tool missing from the object is reset to its built-in
    /// default; a tool present with a valid style gets that style.</summary>
    private static void WriteToolDefaults(JsonNode? value)
    {
        var wanted = value as JsonObject ?? new JsonObject();
        foreach (var tool in AppSettings.ToolDefaultTools.Where(t => !wanted.ContainsKey(t)))
        {
            AppSettings.SetToolDefault(tool, "");
        }

        foreach (var (tool, node) in wanted)
        {
            if (node is JsonObject obj && Styles.Validate(obj.ToJsonString(), out _) is null)
            {
                AppSettings.SetToolStyle(tool, obj);
            }
        }
    }

    private static JsonNode ReadDefaultScale() =>
        JsonValue.Create(AppSettings.DefaultScaleValue.ToJson().ToJsonString())!;

    private static void WriteDefaultScale(JsonNode? value)
    {
        // A scale is stored flattened on the app, so object identity is gone on
        // the round trip. What matters is the value: a matching built-in is
        // kept, anything else falls back to the default preset.
        var obj = ParseScale(value);
        var preset = obj is not null ? Measure.FindPreset(Markup.Text(obj, "name")) : null;
        AppSettings.DefaultScale = preset?.Name ?? Measure.Presets[2].Name;

        AppSettings.DefaultPrecision = preset is not null && Styles.Number(obj!["precision"]) is { } p and >= 0
            ? p
            : 16;
    }

    /// <summary>The scale node as an object, whether it arrived as an object or
    /// as the JSON string the ini stores it as.</summary>
    private static JsonObject? ParseScale(JsonNode? value)
    {
        try
        {
            return (value is JsonValue v && v.TryGetValue<string>(out var s)
                ? !string.IsNullOrEmpty(s) ? JsonNode.Parse(s) as JsonObject : null
                : value as JsonObject);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void WriteVolumeDepth(JsonObject values)
    {
        if (Styles.Number(values["volumeDepth"]) is { } d and > 0)
        {
            AppSettings.SetVolumeDepth(d, AsString(values["volumeDepthUnit"]) ?? "ft");
        }
        else
        {
            AppSettings.ClearVolumeDepth();
        }
    }

    /// <summary>Everything on disk that no mapped group claims, copied exactly
    /// as the file wrote it. Mapped groups are regenerated from the settings on
    /// every save, so without this a typed profile would quietly drop anything
    /// its author wrote that this version happens not to bind yet. A defaultScale
    /// this version cannot resolve rides along too: dropping the value on the
    /// next save would lose one the author deliberately chose.</summary>
    public static JsonObject Unmapped(ProfileGroup group, JsonObject values)
    {
        var mapped = MappedKeys(group).ToHashSet(StringComparer.Ordinal);
        var rest = new JsonObject();
        foreach (var (key, node) in values)
        {
            if (!mapped.Contains(key))
            {
                rest[key] = node?.DeepClone();
            }
        }

        if (group is ProfileGroup.Units &&
            ParseScale(values["defaultScale"]) is { } scale &&
            Measure.FindPreset(Markup.Text(scale, "name")) is null)
        {
            rest["defaultScale"] = values["defaultScale"]!.DeepClone(); // the original; the flattened node may escape differently
        }

        return rest;
    }

    /// <summary>One scoped setting viewed through the profile's lens. Get
    /// returns the current value (or null for "nothing to say"); Set writes
    /// an incoming node to AppSettings.</summary>
    private sealed record Binding(
        ProfileGroup Group,
        string Key,
        Func<JsonNode?> Get,
        Action<JsonNode?> Set);
}
