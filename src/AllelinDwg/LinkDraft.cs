using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A half-finished hot spot: everything the panel has been told so far, held
/// apart from the whole document until the reviewer confirms it. The panel never
/// patches the live object while it is open; only <see cref="Spec"/> builds the
/// object that is committed, and only from what the reviewer actually confirmed.
/// </summary>
internal sealed class LinkDraft
{
    /// <summary>Empty for a link that does not exist yet; the id of the one being edited otherwise.</summary>
    public string? Id { get; init; }

    public int Page { get; init; }

    public IReadOnlyList<double> Rect { get; init; } = new double[4];

    /// <summary>The markup the link belongs to — an ellipse, a shape. Null leaves it where it is.</summary>
    public string? MarkupId { get; init; }

    public string Kind { get; set; } = Links.KindSheet;

    /// <summary>
    /// The sheet that will open: the one a sheet reference points to, and the one
    /// a snapshot is taken from. It only moves when the reviewer picks another.
    /// </summary>
    public int Sheet { get; set; }

    /// <summary>
    /// How the sheet is framed when it opens: the whole sheet ("page"), wherever it
    /// was left ("current"), or a rectangle on it ("region").
    /// </summary>
    public string Fit { get; set; } = "page";

    /// <summary>
    /// The rectangle a "region" link opens and a snapshot crops. Null while none
    /// is chosen.
    /// </summary>
    public IReadOnlyList<double>? Region { get; set; }

    /// <summary>What a <see cref="Links.KindUrl"/> link opens — a web address or an email one.</summary>
    public string Url { get; set; } = "";

    /// <summary>What a <see cref="Links.KindFile"/> link opens — a local path, which may be a container.</summary>
    public string File { get; set; } = "";

    /// <summary>Which page of a <see cref="Links.KindFile"/> link's file opens — counted from 1.</summary>
    public int FilePage { get; set; } = 1;

    /// <summary>The captured view of a snapshot link, exactly as the viewer answered.</summary>
    public JsonObject? View { get; set; }

    /// <summary>A kind this panel did not write: an older build's, or a seed file's.</summary>
    public bool Other { get; init; }

    public string Border { get; set; } = "none";

    public string Colour { get; set; } = Links.DefaultColour;

    public string Title => Id == null ? (MarkupId == null ? "New Link" : "Add Link to Markup") : "Edit Link";

    public string ConfirmButton => Id == null ? "Add Link" : "Save";

    /// <summary>
    /// Takes the draft to another sheet — how a link is made to a sheet that is
    /// not being looked at. A chosen region belongs to the sheet it was chosen on
    /// and is dropped; a snapshot link keeps its view.
    /// </summary>
    public void SetSheet(int sheet)
    {
        if (sheet == Sheet)
            return;
        if (Kind != Links.KindView)
            View = null;
        Region = null;
        Sheet = sheet;
    }

    /// <summary>
    /// Brings back a choice made on another sheet. A snapshot stays one: the
    /// reviewer asked for a view, not a place.
    /// </summary>
    public void Apply(LinkTargetMessage t)
    {
        if (t.Cancelled)
            return;
        if (t.Page is { } sheet)
            Sheet = sheet;
        if (t.Mode == "region")
        {
            Region = t.View != null && Links.Numbers(t.View, "rect") is { Count: >= 4 } r ? r : null;
            Fit = "region";
            Kind = Links.KindSheet;
        }
        else
        {
            View = t.View;
            Kind = Links.KindView;
        }
    }

    /// <summary>A snapshot link with no view chosen yet is not a link, it is a sheet with extra steps.</summary>
    public bool NeedsView => !Other && Kind == Links.KindView && View is null;

    /// <summary>What stops the link from being made, or nothing.</summary>
    public string Problem =>
        Other ? ""
        : Kind == Links.KindUrl && Url.Trim().Length == 0 ? "Type the web address the link should open."
        : Kind == Links.KindFile && File.Trim().Length == 0 ? "Type or choose the file the link should open."
        : "";

    /// <summary>
    /// The link as the model wants it, or null while the draft is not yet a
    /// proper one — a snapshot link without its view. Committing waits for the
    /// view instead of making a link that opens nothing.
    /// </summary>
    public JsonObject? Spec()
    {
        var o = new JsonObject
        {
            ["page"] = Page,
            ["rect"] = new JsonArray(Rect.Select(d => (JsonNode?)d).ToArray()),
            ["border"] = Links.BorderKey(Border),
            ["colour"] = Colour,
        };
        if (MarkupId != null) o["markup"] = MarkupId;
        if (Other)
            return o;
        switch (Kind)
        {
            case Links.KindView when View == null:
                return null;
            case Links.KindUrl when Url.Trim().Length == 0:
                return null;
            case Links.KindFile when File.Trim().Length == 0:
                return null;
            case Links.KindView:
                o["action"] = new JsonObject
                {
                    ["kind"] = Links.KindView,
                    ["page"] = Sheet,
                    ["view"] = View!.DeepClone(),
                };
                break;
            case Links.KindUrl:
                o["action"] = new JsonObject { ["kind"] = Links.KindUrl, ["url"] = Links.NormalizedUrl(Url) };
                break;
            case Links.KindFile:
                o["action"] = new JsonObject
                {
                    // Trimmed because this address goes to another program and a stray space opens nothing.
                    ["kind"] = Links.KindFile,
                    ["file"] = File.Trim(),
                    ["page"] = System.Math.Max(0, FilePage - 1),
                };
                break;
            default:
                o["action"] = new JsonObject
                {
                    ["kind"] = Links.KindSheet,
                    ["page"] = Sheet,
                    ["view"] = Fit == "region" && Region != null
                        ? new JsonObject { ["fit"] = "region", ["rect"] = new JsonArray(Region.Select(d => (JsonNode?)d).ToArray()) }
                        : new JsonObject { ["fit"] = Fit == "current" ? "current" : "page" },
                };
                break;
        }
        return o;
    }

    /// <summary>
    /// Draft a sheet reference from a region the reviewer chose on a page. The
    /// page is remembered rather than the one that happens to be showing when
    /// the panel finally runs — left open, that is a different sheet by then.
    /// </summary>
    public static LinkDraft FromDrawn(LinkDrawnMessage m, int currentPage, int pageCount, string? border, string? colour) =>
        new()
        {
            Page = m.Page,
            Rect = m.Rect,
            MarkupId = m.MarkupId,
            Sheet = System.Math.Min(currentPage + 1, System.Math.Max(0, pageCount - 1)),
            Border = Links.BorderKey(border),
            Colour = Styles.Rgb(colour) is null ? Links.DefaultColour : colour!,
        };

    /// <summary>
    /// Draft whatever kind of link this is, so it can be confirmed and changed.
    /// The kind is read from the action, because a link without one — seeded, or
    /// made before this panel existed — still has a rectangle.
    /// </summary>
    public static LinkDraft FromLink(JsonObject link, string defaultColour)
    {
        var action = link["action"] as JsonObject ?? new JsonObject();
        var view = action["view"] as JsonObject;
        var kind = Markup.Text(action, "kind");
        var d = new LinkDraft
        {
            Id = Markup.Text(link, "id") is { Length: > 0 } id ? id : null,
            Page = Styles.Number(link["page"]) is { } pg ? (int)pg : 0,
            Rect = Links.Numbers(link, "rect") is { Count: >= 4 } r ? r : new double[4],
            MarkupId = Markup.Text(link, "markup") is { Length: > 0 } b ? b : null,
            Other = kind is not (Links.KindSheet or Links.KindView or Links.KindUrl or Links.KindFile),
            Border = Links.BorderKey(Markup.Text(link, "border")),
            Colour = Styles.Rgb(Markup.Text(link, "colour")) is null ? (Styles.Rgb(defaultColour) is null ? Links.DefaultColour : defaultColour) : Markup.Text(link, "colour"),
            Sheet = Styles.Number(action["page"]) is { } ap && ap >= 0 ? (int)ap : 0,
        };
        switch (kind)
        {
            case Links.KindView:
                d.Kind = Links.KindView;
                d.View = view?.DeepClone() as JsonObject;
                break;
            case Links.KindUrl:
                d.Kind = Links.KindUrl;
                d.Url = Markup.Text(action, "url");
                break;
            case Links.KindFile:
                d.Kind = Links.KindFile;
                d.File = Markup.Text(action, "file");
                d.FilePage = (Styles.Number(action["page"]) is { } fp && fp >= 0 ? (int)fp : 0) + 1;
                d.Sheet = 0;
                break;
            case Links.KindSheet:
                var fit = view == null ? "page" : Markup.Text(view, "fit");
                d.Fit = fit is "current" or "region" ? fit : "page";
                if (d.Fit == "region")
                    d.Region = view != null ? Links.Numbers(view, "rect") : null;
                if (d.Region is { Count: < 4 })
                    d.Region = null;
                break;
        }
        return d;
    }
}
