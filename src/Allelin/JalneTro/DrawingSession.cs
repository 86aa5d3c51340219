using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>A single text-search hit — shared by PDF and DXF sessions.</summary>
internal sealed record TextHit(int Page, string Text, string Snippet,
                               IReadOnlyList<double> Rect,
                               string Kind = "text",      // "text" | "markup" | "visual"
                               string Sheet = "",          // owning layout (DXF grouping)
                               int MatchStart = -1,        // in-entity char offset (drawing-specific — no PDF counterpart)
                               int MatchEnd = -1,
                               string MarkupId = "",       // markup entity id (rationale, shared with PDF)
                               string Field = "",          // title-block slot (DWG CTX — no PDF counterpart)
                               string FieldLabel = "",
                               int Count = 1,              // distinct-text hits folded in (counts mode)
                               string File = "",           // batch: which drawing
                               string Key = "")
{
    public bool IsMarkup => Kind == "markup";
    public bool IsVisual => Kind == "visual";

    /// <summary>JSON for native result rows. The drawing-only fields
    /// (sheet/match/field) ride along as optional extras the page's
    /// shape-based enhancements read; absent = plain char search.</summary>
    public JsonObject ToJson()
    {
        var json = new JsonObject {
            ["page"] = Page, ["text"] = Text, ["snippet"] = Snippet,
            ["rect"] = new JsonArray(Rect.Select(v => (JsonNode)JsonValue.Create(v)).ToArray()),
            ["kind"] = Kind,
        };
        if (Sheet.Length > 0) json["sheet"] = Sheet;
        if (MatchStart >= 0 && MatchEnd >= MatchStart)
            json["match"] = new JsonArray(MatchStart, MatchEnd);
        if (MarkupId.Length > 0) json["markupId"] = MarkupId;
        if (Field.Length > 0) json["field"] = Field;
        if (FieldLabel.Length > 0) json["fieldLabel"] = FieldLabel;
        if (Count > 1) json["count"] = Count;     // counts mode: distinct instances folded
        if (File.Length > 0) json["file"] = File;  // batch: which drawing
        if (Key.Length > 0) json["key"] = Key;     // batch text map: this drawing's sample
        return json;
    }
}

/// <summary>One layer as the panel shows it.</summary>
internal sealed record LayerInfo(string Id, string Name, bool Visible, string Kind,
                                 int Depth, int Count = 0, bool Locked = false,
                                 bool Current = false, bool Trace = false)
{
    public bool IsPdf => Kind == "pdf";
}

/// <summary>One rendered tile page as the preview pages consume it: RGBA +
/// the logical (DIP) width/height Fit math works in + the pixel density the
/// bytes were rendered at (the JSON's "dpr").</summary>
internal sealed record SheetThumbnail(int Index, int Width, int Height, byte[] Image,
                                      double Dpr = 1);
