using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// Site photos and the site report. The WebView already owns every real byte - the
/// original files, each picture's placement, each item - so what .NET adds is thin: ask for
/// the open room's pictures, hand one to the markup's existing add command, and query the
/// counts the dialog needs. Everything here is platform-free.
/// </summary>
internal static class SitePhotos
{
    /// <summary>
    /// The bridge's tool name.
    /// </summary>
    public const string ToolName = "siteItem";

    /// The position-free add, invoked with an array of
    /// { data, name } (base64 + original filename).
    public const string AddFunction = "photos.add";

    /// The site item's create command.
    public const string CreateFunction = "siteItem.create";

    /// <summary>The Site Report's fill-and-download. `options` is the JSON object of the sheet above.</summary>
    public const string ReportFunction = "siteReport.export";

    /// <summary>Every function the screen's forms may find, dotted - the model list's shape.</summary>
    public const string FunctionNamesScript =
        "['photos', 'siteItem', 'siteReport'].reduce(function (out, o) { return out.concat(" +
        "window.allelin && window.allelin[o] ? Object.keys(window.allelin[o]).filter(function (k) { " +
        "return typeof window.allelin[o][k] === 'function'; }).map(function (k) { return o + '.' + k; })" +
        " : []); }, [])";

    // Call bodies, one string per function so a test can see each one is valid JavaScript and
    // nothing .NET interpolates is inside the quotes. Every argument is marshalled.
    // prepare() decodes, normalises and thumbnails away from the UI thread - a camera original
    // is tens of megabytes, and WebView2 runs scripts on its window thread.
    public const string PrepareBody = "return JSON.parse(await window.allelin.photos.prepare(items, options));";
    public const string AddBody = "return JSON.parse(await window.allelin.photos.add(id, items, options));";
    public const string ListBody = "return JSON.parse(window.allelin.photos.list(id));";
    public const string ThumbBody = "return await window.allelin.photos.thumb(ref, px);";
    public const string FullBody = "return window.allelin.photos.full(ref);";
    public const string FileNameBody = "return window.allelin.photos.fileName(id, index);";
    public const string RemoveBody = "return window.allelin.photos.remove(id, index);";
    public const string MoveBody = "return window.allelin.photos.move(id, from, to);";
    public const string CaptionBody = "return window.allelin.photos.setCaption(id, index, text);";
    public const string TakeDroppedBody = "return JSON.parse(await window.allelin.photos.takeDropped(token, options));";
    /// Release a dropped batch's files when nothing was added - the path a cancel, or an Add that
    /// imported nothing, would otherwise leave on disk.
    public const string CancelDroppedBody = "return window.allelin.photos.cancelDropped(token);";
    public const string CreateBody = "return window.allelin.siteItem.create(o);";
    public const string CancelItemBody = "return window.allelin.siteItem.cancel();";
    public const string DefaultsBody = "return JSON.parse(window.allelin.siteReport.defaults(ids));";
    public const string ExportBody = "return await window.allelin.siteReport.export(options);";

    /// Thumbnail long-edge pixels for the strip.
    public const int ThumbPixels = 160;

    /// The per-call ceiling for a batch's combined bytes.
    public const long MaxFileBytes = 67_108_864;

    /// Long enough for decoding and normalising a large original; the report is a full PDF
    /// render, normally the slowest single thing here.
    public static readonly TimeSpan PrepareTimeout = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan ReportTimeout = TimeSpan.FromMinutes(15);

    /// <summary>Build the `items` argument for photos.add from the dropped/picked files.</summary>
    public static JsonArray Items(IEnumerable<(string Name, byte[] Data)> pictures) =>
        new(pictures.Select(p => (JsonNode)new JsonObject
        {
            ["data"] = Convert.ToBase64String(p.Data),
            ["name"] = p.Name,
        }).ToArray());

    /// <summary>
    /// The status list for the picker. Statuses listed on the sheet never repeat, blank and
    /// "None" are not statuses, and "Open" leads.
    /// </summary>
    public static IReadOnlyList<string> Statuses(IEnumerable<string> shell)
    {
        var list = new List<string> { "Open" };
        foreach (var name in shell.Select(s => s.Trim()))
        {
            if (name.Length > 0 && !name.Equals("None", StringComparison.OrdinalIgnoreCase) &&
                !list.Contains(name, StringComparer.OrdinalIgnoreCase)) list.Add(name);
        }
        return list;
    }

    /// <summary>
    /// The arguments to the create command: position on the open sheet, the note, the status,
    /// and the picture list when there are pictures.
    /// </summary>
    public static JsonObject CreateArgs(SiteItemAt at, string note, string status, JsonNode photos)
    {
        var args = new JsonObject
        {
            ["page"] = at.Page,
            ["at"] = new JsonArray(at.X, at.Y),
            ["note"] = note.Replace("\r\n", "\n").Trim(),
            // A blank status falls back to "Open".
            ["status"] = status.Trim().Length > 0 ? status.Trim() : "Open",
        };
        if (photos is JsonArray { Count: > 0 }) args["photos"] = photos.DeepClone();
        return args;
    }

    /// <summary>True when the first bytes are one of the picture files the site folder holds.</summary>
    public static bool PageReads(ReadOnlySpan<byte> head)
    {
        if (ImagePagesFiles.PageReads(head)) return true;
        if (head.Length >= 6 && head[0] == 0x47 && head[1] == 0x49 && head[2] == 0x46 &&
            head[3] == 0x38) return true; // GIF8
        return head.Length >= 12 && head[0] == 0x52 && head[1] == 0x49 && head[2] == 0x46 &&
            head[3] == 0x46 && head[8] == 0x57 && head[9] == 0x45 && head[10] == 0x42 &&
            head[11] == 0x50; // RIFF....WEBP
    }

    /// <summary>True for the picture extensions of the site photo patterns.</summary>
    public static bool IsPicture(string path) =>
        SitePhotosText.Patterns.Any(p => path.EndsWith(p[1..], StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A path in the temp folder's photo directory for a dragged copy, with invalid file name
    /// characters replaced and a .jpg extension ensured.
    /// </summary>
    public static string TempPath(string fileName)
    {
        var dir = Path.Combine(Path.GetTempPath(), "Allelin-Photos");
        Directory.CreateDirectory(dir);
        var name = new string((fileName.Length > 0 ? fileName : "Photo.jpg")
            .Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c).ToArray());
        if (!name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) &&
            !name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)) name += ".jpg";
        return Path.Combine(dir, name);
    }

    /// <summary>The bytes of a base64 data: URL, or null when it is not one.</summary>
    public static byte[]? DataUrlBytes(string? url)
    {
        if (url is null) return null;
        int comma = url.IndexOf(',', StringComparison.Ordinal);
        if (!url.StartsWith("data:", StringComparison.Ordinal) || comma < 0 ||
            !url[..comma].EndsWith(";base64", StringComparison.Ordinal)) return null;
        try { return Convert.FromBase64String(url[(comma + 1)..]); }
        catch (FormatException) { return null; }
    }

    /// <summary>The report's own summary: items, photos and pages.</summary>
    public static (int Items, int Photos, int Pages) Report(JsonElement m) =>
        (Int(m, "items"), Int(m, "photos"), Int(m, "pages"));

    /// <summary>True when the message is the report's own result, not an add's or a capture's.</summary>
    public static bool IsReportExport(JsonElement m) => Str(m, "kind") == "siteReport";

    /// <summary>True when the message is the report's own failure string.</summary>
    public static bool IsReportFailure(string message) => message == "siteReport";

    internal static string Str(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
    internal static int Int(JsonElement m, string key)
    {
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty(key, out var v) ||
            v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var d) || !double.IsFinite(d)) return 0;
        return (int)Math.Clamp(d, int.MinValue, int.MaxValue);
    }
    internal static bool Bool(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;
}

/// <summary>
/// The Site Report sheet: what is on it, the layout (groups, page size, photo size), and the
/// caption fields. Choices carry the option values and their labels, and the starting values
/// are the given options.
/// </summary>
internal sealed class SiteReportDialog : SheetForm
{
    private readonly ComboBox _scope = Drop();
    private readonly ComboBox _group = Drop();
    private readonly ComboBox _page = Drop();
    private readonly ComboBox _photos = Drop();
    private readonly TextBox _title = Field();
    private readonly TextBox _project = Field();
    private readonly TextBox _weather = Field();
    private readonly TextBox _attendees = Field();
    private readonly TextBox _notes = new() { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Width = 340, Height = 72 };
    private readonly CheckBox _resolved = new() { Text = "Include resolved items", AutoSize = true };
    private readonly Button _save = new() { Text = "Save Report…", AutoSize = true, DialogResult = DialogResult.OK };
    private readonly SiteReportOptions _start;
    private readonly IReadOnlyList<(string Key, string Label)> _scopes;
    private readonly ToolTip _tips = new ThemedToolTip();

    private static ComboBox Drop() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };

    private static TextBox Field() => new() { Width = 340 };

    public SiteReportDialog(SiteReportOptions start)
    {
        _start = start;
        _scopes = SitePhotosText.ScopeChoices(start.Counts);
        Text = "Site Report";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowOnly;
        Fill(_scope, _scopes, start.Scope);
        Fill(_group, SitePhotosText.GroupChoices, start.GroupBy);
        Fill(_page, SitePhotosText.PageChoices, start.PageSize);
        Fill(_photos, SitePhotosText.PhotoChoices, start.PhotoSize);
        _title.Text = start.Title; _project.Text = start.Project;
        _weather.Text = start.Weather; _attendees.Text = start.Attendees;
        _notes.Text = start.Notes.Replace("\n", "\r\n");
        _notes.AccessibleName = "Notes";
        _resolved.Checked = start.IncludeResolved;
        _tips.SetToolTip(_resolved, "Completed, accepted, cancelled and closed items");
        foreach (var (c, name) in new (Control, string)[] {
            (_scope, "Items"), (_title, "Title"), (_project, "Project"), (_weather, "Weather"),
            (_attendees, "Attendees"), (_notes, "Notes"), (_group, "Group by"),
            (_page, "Page size"), (_photos, "Photos") })
            c.AccessibleName = name;
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        AcceptButton = _save; CancelButton = cancel;
        var root = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(16)) };
        root.Controls.Add(new Label { Text = "Site Report", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(6)) });
        root.Controls.Add(new Label
        {
            Text = "A PDF for the contractor: a cover, one block per item with its location on the sheet and its photos, and a summary. The drawing is not changed.",
            AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(500), 0), ForeColor = Chrome.TextMuted,
            Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(8))
        });
        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top };
        void Row(string caption, Control c)
        {
            grid.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left | (c.Height > 40 ? AnchorStyles.Top : AnchorStyles.None) });
            grid.Controls.Add(c);
        }
        Row("Items:", _scope); Row("Title:", _title); Row("Project:", _project);
        Row("Weather:", _weather); Row("Attendees:", _attendees); Row("Notes:", _notes);
        Row("Group by:", _group); Row("", _resolved); Row("Page size:", _page); Row("Photos:", _photos);
        root.Controls.Add(grid);
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, LogicalToDeviceUnits(12), 0, 0) };
        buttons.Controls.Add(_save); buttons.Controls.Add(cancel);
        root.Controls.Add(buttons);
        Controls.Add(root);
        // Nothing listed for the chosen scope → saving is disabled.
        _scope.SelectedIndexChanged += (_, _) => UpdateSave();
        UpdateSave();
    }

    /// <summary>Fills a list with the choices' labels and selects the one with the given option value.</summary>
    private static void Fill(ComboBox box, IReadOnlyList<(string Key, string Label)> choices, string key)
    {
        box.Items.AddRange(choices.Select(c => (object)c.Label).ToArray());
        int at = choices.Select(c => c.Key).ToList().IndexOf(key);
        box.SelectedIndex = Math.Max(0, at);
    }

    private static string Key(ComboBox box, IReadOnlyList<(string Key, string Label)> choices) =>
        box.SelectedIndex >= 0 && box.SelectedIndex < choices.Count ? choices[box.SelectedIndex].Key : choices[0].Key;

    private void UpdateSave() => _save.Enabled = Options.Listed > 0;

    public SiteReportOptions Options => _start with
    {
        Scope = Key(_scope, _scopes), Title = _title.Text, Project = _project.Text,
        Weather = _weather.Text, Attendees = _attendees.Text, Notes = _notes.Text.Replace("\r\n", "\n"),
        GroupBy = Key(_group, SitePhotosText.GroupChoices), IncludeResolved = _resolved.Checked,
        PageSize = Key(_page, SitePhotosText.PageChoices), PhotoSize = Key(_photos, SitePhotosText.PhotoChoices),
    };
}
