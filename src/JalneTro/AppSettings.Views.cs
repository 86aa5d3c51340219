/*
 * Viewing, panel-layout, input and tip preferences are exposed as static properties over _data.
 * Most getters pass the stored value through a rules helper, so an unset or hand-edited value
 * reads as a valid one, and most setters normalise the same way. Most setters then skip the write
 * when nothing changes, save quietly, and raise one of the events declared here or LayoutChanged.
 * Changes meant for usage counting go through Counted, which stays silent inside a Quietly scope.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

internal static partial class AppSettings
{
    public static double FillGap
    {
        // An unset gap reads as 4, and a stored value is clamped on every read, so a hand-edited
        // file cannot yield an out-of-range gap.
        get => _data.FillGap is double stored ? DynamicFillRules.Clamp(stored) : 4;
        set
        {
            var gap = DynamicFillRules.Clamp(value);
            // Both sides are clamped before comparing, so a value that clamps to what is already
            // stored neither saves nor raises FillGapChanged.
            if (_data.FillGap is double current && DynamicFillRules.Clamp(current) == gap) return;
            _data.FillGap = gap;
            SaveQuiet();
            FillGapChanged?.Invoke();
        }
    }
    public static event Action? FillGapChanged;

    public static bool OcrAutomatic { get => _data.OcrAutomatic ?? false;
        set
        {
            // Unset counts as false here, so setting false on a fresh record is a no-op and writes
            // nothing.
            if ((_data.OcrAutomatic ?? false) == value) return;
            _data.OcrAutomatic = value;
            SaveQuiet();
            Counted("ocrAutomatic", value);
            OcrAutomaticChanged?.Invoke();
        } }

    public static event Action? OcrAutomaticChanged;

    /// <summary>Which column the inspector leads with — normalised, so a hand-edited value reads as
    /// the default.</summary>
    public static string RightColumnOrder
    {
        get => RightColumnRules.Order(_data.RightColumnOrder);
        set
        {
            // The normalised value from before the write decides whether the change is counted.
            // LayoutChanged fires on every set, even when the value is the same.
            var was = RightColumnOrder;
            _data.RightColumnOrder = RightColumnRules.Order(value);
            Save();
            LayoutChanged?.Invoke();
            if (was != RightColumnOrder) Counted("rightColumnOrder", RightColumnOrder);
        }
    }

    /// <summary>The markup list's row height — normalised like the order.</summary>
    public static string RowPitch
    {
        get => RightColumnRules.Pitch(_data.RowPitch);
        set
        {
            // This follows the same pattern as RightColumnOrder: it always saves and raises
            // LayoutChanged, and counts only a real change.
            var was = RowPitch;
            _data.RowPitch = RightColumnRules.Pitch(value);
            Save();
            LayoutChanged?.Invoke();
            if (was != RowPitch) Counted("rowPitch", RowPitch);
        }
    }

    public static IReadOnlyList<string> PropertiesCollapsed
    {
        get => PropertiesSections.Ids(_data.PropertiesCollapsed);
        // Ids are filtered through PropertiesSections on the way in and on the way out, and
        // SectionsChanged fires after each write.
        set { _data.PropertiesCollapsed = PropertiesSections.Ids(value).ToList(); SaveQuiet(); SectionsChanged?.Invoke(); }
    }

    public static IReadOnlyList<string> PropertiesShowEmpty
    {
        get => PropertiesSections.Ids(_data.PropertiesShowEmpty);
        set { _data.PropertiesShowEmpty = PropertiesSections.Ids(value).ToList(); SaveQuiet(); SectionsChanged?.Invoke(); }
    }

    public static event Action? SectionsChanged;

    /// <summary>Whether Properties is a window of its own. Its closed-ness is PropertiesVisible.</summary>
    public static bool PropertiesDetached
    {
        get => _data.PropertiesDetached;
        set { _data.PropertiesDetached = value; SaveQuiet(); LayoutChanged?.Invoke(); }
    }

    public static bool ListDetached
    {
        get => _data.ListDetached;
        set { _data.ListDetached = value; SaveQuiet(); LayoutChanged?.Invoke(); }
    }

    public static bool LayersVisible
    {
        get => _data.LayersVisible;
        set { _data.LayersVisible = value; SaveQuiet(); }
    }

    /// <summary>Layers' own window — its closed-ness stays LayersVisible.</summary>
    public static bool LayersDetached
    {
        get => _data.LayersDetached;
        set { _data.LayersDetached = value; SaveQuiet(); LayoutChanged?.Invoke(); }
    }

    public static int LayersHeight
    {
        // Anything under 120, including a hand-edited 0, reads as 240. The setter floors at 120,
        // so setting 80 stores 120.
        get { var v = _data.LayersHeight; return v >= 120 ? v : 240; }
        set { _data.LayersHeight = Math.Max(120, value); SaveQuiet(); }
    }

    /// <summary>
    /// Any section other than Properties and List is treated as Layers.
    /// </summary>
    public static bool SectionDetached(ColumnSection s) => s switch
    {
        ColumnSection.Properties => PropertiesDetached,
        ColumnSection.List => ListDetached,
        _ => LayersDetached,
    };

    public static bool PopOutHintShown
    {
        get => _data.PopOutHintShown;
        // The flag is written only on a real change, so setting the same value again does no disk
        // work.
        set { if (_data.PopOutHintShown == value) return; _data.PopOutHintShown = value; SaveQuiet(); }
    }

    public static (int X, int Y, int W, int H)? PanelFrame(ColumnSection section)
    {
        var stored = section switch
        {
            ColumnSection.Properties => _data.PropertiesPanelFrame,
            ColumnSection.List => _data.ListPanelFrame,
            _ => _data.LayersPanelFrame,
        };
        // Only a stored array of exactly four numbers counts as a frame. A missing or malformed
        // entry reads as null, so the caller can fall back.
        return stored is { Length: 4 } v ? (v[0], v[1], v[2], v[3]) : null;
    }

    public static void SetPanelFrame(ColumnSection section, (int X, int Y, int W, int H) frame)
    {
        // The tuple is stored as a plain [X, Y, W, H] array, the shape that PanelFrame reads back.
        var v = new[] { frame.X, frame.Y, frame.W, frame.H };
        if (section == ColumnSection.Properties) _data.PropertiesPanelFrame = v;
        else if (section == ColumnSection.List) _data.ListPanelFrame = v;
        else _data.LayersPanelFrame = v;
        SaveQuiet();
    }

    public static int FilmstripHeight
    {
        get => StripSizing.StoredHeight(_data.FilmstripHeight);
        set
        {
            var next = StripSizing.StoredHeight(value);
            // Both sides are normalised before comparing, so a value that StripSizing maps to the
            // stored height leaves the file and listeners untouched.
            if (next == StripSizing.StoredHeight(_data.FilmstripHeight)) return;
            _data.FilmstripHeight = next;
            SaveQuiet();
            ThumbnailSizeChanged?.Invoke();
        }
    }

    public static ListThumbnailSize SheetsListThumbnails
    {
        get => ListThumbnails.Parse(_data.SheetsListThumbnails);
        set
        {
            if (value == ListThumbnails.Parse(_data.SheetsListThumbnails)) return;
            // The enum is stored as its string key and read back through Parse, and the change
            // test compares against that parsed value.
            _data.SheetsListThumbnails = ListThumbnails.Key(value);
            SaveQuiet();
            ThumbnailSizeChanged?.Invoke();
        }
    }

    /// <summary>
    /// This event is shared by the filmstrip height, the filmstrip width and the sheets list
    /// thumbnail size.
    /// </summary>
    public static event Action? ThumbnailSizeChanged;

    public static bool RasterizeHintOff
    {
        get => _data.RasterizeHintOff ?? false;
        set
        {
            if ((_data.RasterizeHintOff ?? false) == value) return;
            _data.RasterizeHintOff = value;
            SaveQuiet();
            Counted("rasterizeHintOff", value);
        }
    }

    public static IReadOnlyDictionary<string, string> ShortcutOverrides =>
        _data.Shortcuts ?? new Dictionary<string, string>();

    public static string ShortcutsForeign => _data.ShortcutsForeign ?? "";

    public static void SetShortcuts(IReadOnlyDictionary<string, string> overrides, string? foreignJson = null)
    {
        // Overrides are cleaned through the shared key catalog before they are stored. A null
        // foreignJson keeps the previous foreign blob.
        _data.Shortcuts = KeyCatalog.Shared.Clean(overrides);
        if (foreignJson != null) _data.ShortcutsForeign = foreignJson;
        // Save runs before ShortcutsChanged, so a handler that rebuilds its keymap reads the
        // overrides already stored.
        Save();
        ShortcutsChanged?.Invoke();
    }

    public static IReadOnlyDictionary<string, bool> SnapSources
    {
        get => SnapModel.Normalize(_data.SnapSources);
        // Snap sources are normalised on both read and write, and the write copies them into a
        // fresh dictionary for storage.
        set { _data.SnapSources = SnapModel.Normalize(value).ToDictionary(p => p.Key, p => p.Value); Save(); }
    }

    public static bool XlsxSheetPerGroup
    {
        get => _data.XlsxSheetPerGroup;
        set { _data.XlsxSheetPerGroup = value; SaveQuiet(); }
    }

    public static string XlsxTakeoffBy
    {
        get => _data.XlsxTakeoffBy;
        set { _data.XlsxTakeoffBy = value; SaveQuiet(); }
    }

    public static string TakeoffBy
    {
        get => _data.TakeoffBy;
        set { _data.TakeoffBy = value; SaveQuiet(); }
    }


    /// <summary>The strips remembered for this file, else the most recent any file gave.</summary>
    public static string? TitleBlockRegions(string? path)
    {
        if (path is { Length: > 0 })
        {
            // FindLast picks the latest entry for the file. A per-file record with empty regions
            // falls through to the global value.
            var hit = _data.TitleBlockRegionsByFile?.FindLast(e => SamePath(e.Path, path));
            if (hit is { Regions: { Length: > 0 } }) return hit.Regions;
        }
        // The global value is whatever was remembered last for any file.
        return _data.TitleBlockRegions is { Length: > 0 } r ? r : null;
    }

    public static void RememberTitleBlockRegions(string? path, string regions)
    {
        // Blank regions are ignored, so they never overwrite a remembered shape.
        if (string.IsNullOrWhiteSpace(regions)) return;
        _data.TitleBlockRegions = regions;
        if (path is { Length: > 0 })
        {
            var memory = _data.TitleBlockRegionsByFile ??= [];
            memory.RemoveAll(e => SamePath(e.Path, path));   // the latest sheet shape wins
            memory.Add(new TitleBlockMemory { Path = path, Regions = regions });
            // The list is oldest first, so trimming removes from the front: at 201 entries the
            // first one goes, which leaves 200.
            if (memory.Count > TitleBlockRegionFiles)
                memory.RemoveRange(0, memory.Count - TitleBlockRegionFiles);
        }
        SaveQuiet();
    }

    public const int TitleBlockRegionFiles = 200;

    public static string TouchPlacing
    {
        get => TouchRules.ModeOf(_data.TouchPlacing);
        set
        {
            var next = TouchRules.ModeOf(value);
            // The new mode is compared against the normalised getter, so an unrecognised stored
            // value and its normalised form count as the same.
            if (TouchPlacing == next) return;
            _data.TouchPlacing = next; SaveQuiet();
            Counted("touchPlacing", next);
            TouchPlacingChanged?.Invoke();
        }
    }

    public static bool TouchLoupePen
    {
        get => _data.TouchLoupePen ?? false;
        set
        {
            if (TouchLoupePen == value) return;
            _data.TouchLoupePen = value; SaveQuiet();
            Counted("touchLoupePen", value);
            // The loupe flag shares TouchPlacingChanged with the placing mode.
            TouchPlacingChanged?.Invoke();
        }
    }
    public static event Action? TouchPlacingChanged;

    public static bool ShowTips
    {
        get => _data.ShowTips ?? true;
        set
        {
            if ((_data.ShowTips ?? true) == value) return;
            _data.ShowTips = value; SaveQuiet();
            Counted("showTips", value);
        }
    }

    public static IReadOnlyList<string> TipsSeen => _data.TipsSeen ?? [];

    public static void MarkTipSeen(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        var seen = _data.TipsSeen ?? [];
        // Ids are matched by ordinal comparison, so a duplicate is skipped. A new list is built
        // rather than adding to the stored one.
        if (seen.Contains(id, StringComparer.Ordinal)) return;
        _data.TipsSeen = new List<string>(seen) { id };
        SaveQuiet();
    }

    public static bool TourDone
    {
        get => _data.TourDone ?? false;
        set
        {
            if ((_data.TourDone ?? false) == value) return;
            _data.TourDone = value; SaveQuiet();
        }
    }

    public static void ResetTips()
    {
        // Both are set back to null rather than to false or empty, so the getters' defaults apply
        // again: no tips seen and the tour not done.
        _data.TipsSeen = null;
        _data.TourDone = null;
        SaveQuiet();
        Counted("resetTips");
    }

    public static string WheelMode
    {
        get => WheelRules.ModeOf(_data.WheelMode);
        set
        {
            var next = WheelRules.ModeOf(value);
            if (WheelMode == next) return;
            _data.WheelMode = next; SaveQuiet();
            Counted("wheelMode", next);
            WheelModeChanged?.Invoke();
        }
    }

    public static bool WheelZooms
    {
        get => WheelMode == "zoom";
        // The value is routed through WheelMode, so true stores "zoom" and false stores "scroll".
        // Normalising, counting and WheelModeChanged all happen in that setter.
        set => WheelMode = value ? "zoom" : "scroll";
    }
    public static event Action? WheelModeChanged;

    public static JsonObject DigitalSignOptions
    {
        get
        {
            // Invalid JSON, or JSON that is not an object, reads as a new empty object. Each read
            // parses afresh, so edits to the result are stored only by assigning it back.
            try { return JsonNode.Parse(_data.DigitalSignOptions ?? "{}") as JsonObject ?? new(); }
            catch (JsonException) { return new(); }
        }
        set { _data.DigitalSignOptions = value.ToJsonString(); SaveQuiet(); }
    }

    public static string ListViewsJson { get => _data.ListViews ?? ""; set { _data.ListViews = value; SaveQuiet(); } }

    public static string ListView { get => _data.ListView ?? ""; set { _data.ListView = value; SaveQuiet(); } }

    public static string MarkupsTableJson { get => _data.MarkupsTable ?? ""; set { _data.MarkupsTable = value; SaveQuiet(); } }

    public static bool MarkupsTableVisible { get => _data.MarkupsTableVisible; set { _data.MarkupsTableVisible = value; SaveQuiet(); } }

    /// <summary>
    /// A non-positive stored height reads as 240, and then the floor of 120 applies: stored 0 gives
    /// 240, and stored 50 gives 120.
    /// </summary>
    public static int MarkupsTableHeight { get => Math.Max(120, _data.MarkupsTableHeight is > 0 ? _data.MarkupsTableHeight : 240); set { _data.MarkupsTableHeight = Math.Max(120, value); SaveQuiet(); } }

    public static string SealPresetsJson { get => _data.SealPresets ?? ""; set { _data.SealPresets = value; SaveQuiet(); } }

    public static SealSetChoices SealSetChoices
    {
        get
        {
            // Invalid JSON yields the defaults; valid JSON that is not an object reaches From as
            // null.
            try { return SealSetChoices.From(JsonNode.Parse(_data.SealSetOptions ?? "{}") as JsonObject); }
            catch (JsonException) { return SealSetChoices.Default; }
        }
        set { _data.SealSetOptions = value.ToJson().ToJsonString(); SaveQuiet(); }
    }

    public static string PhotoSize
    {
        get => PhotoSizes.Parse(_data.PhotoSize) ?? "";
        set
        {
            var next = PhotoSizes.Parse(value) ?? "";
            // An unrecognised size parses to null and is stored as an empty string. Only a
            // non-empty choice is counted.
            if ((PhotoSizes.Parse(_data.PhotoSize) ?? "") == next) return;
            _data.PhotoSize = next; SaveQuiet();
            if (next.Length > 0) Counted("photoSize", next);
        }
    }
}
