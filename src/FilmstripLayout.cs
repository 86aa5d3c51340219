using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One sheet thumbnail in the filmstrip.</summary>
internal sealed record StripSheet(int Index, string Label, int Count, string Scale, double Aspect,
  string Title = "");

internal readonly record struct StripTile(int Index, double X, double Width, double ThumbWidth, int Lane = 0);

/// <summary>
/// The geometry of the filmstrip - every number the view paints, derived in one place so the
/// view stays dumb.
/// </summary>
internal static class FilmstripLayout
{
  /// <summary>The thumbnail row's height.</summary>
  public const int Height = 104;
  public const int ThumbHeight = 72;
  public const int Pad = 6;
  public const int Gap = 2;
  public const int Edge = 8;
  public const int MinThumbWidth = 44;
  public const int LabelGap = 3;
  public const int LabelHeight = 14;
  public const int BadgeHeight = 13;
  public const int BadgeMinWidth = 14;
  public const int BadgeInset = 4;

  /// Aspect bounds guard against degenerate page sizes stretching or collapsing a tile.
  public const double MinAspect = 0.6, MaxAspect = 2.2;
  /// The aspect a sheet that lacks the geometry (failed loads, synthesized models) is drawn with.
  public const double FallbackAspect = 1.5;
  /// The width to request when the strip is rendering its sheets.
  public const int StripThumbnailWidth = 159;
  public const int SidebarThumbnailWidth = 56;

  /// Keeps the current sheet a little away from the strip's edge instead of against it.
  public const int RevealMargin = 80, SelectMargin = 40;

  /// <summary>The rotation-corrected aspect of a page; unknown geometry falls back to a 3:2 sheet.</summary>
  public static double Aspect(double width, double height, int rotate)
  {
    if (!(width > 0) || !(height > 0) || !double.IsFinite(width) || !double.IsFinite(height))
      return FallbackAspect;
    return rotate / 90 % 2 == 0 ? width / height : height / width;
  }

  /// <summary>The aspect straight off an extractor page object (<c>null</c> for a failed load).</summary>
  public static double Aspect(JsonObject? page)
  {
    if (page == null) return FallbackAspect;
    var rotate = (int)(Styles.Number(page["rotate"]) is { } r && double.IsFinite(r) ? r : 0);
    return Aspect(Styles.Number(page["width"]) ?? 0, Styles.Number(page["height"]) ?? 0, rotate);
  }

  /// <summary>The strip's sheets in document order, with their ruler scales and markup counts.</summary>
  public static IReadOnlyList<StripSheet> Sheets(DocumentModel model, int count)
  {
    var counts = model.CountsByPage();
    var sheets = new List<StripSheet>(Math.Max(0, count));
    for (var index = 0; index < count; index++)
    {
      var page = model.PageInfo(index);
      var scale = page == null || model.UsesDefaultScale(index) ? "" : model.ScaleFor(index).Label;
      sheets.Add(new(index, model.LabelFor(index), counts.GetValueOrDefault(index),
        scale, Aspect(page), model.TitleFor(index)));
    }
    return sheets;
  }

  /// <summary>A sheet's thumbnail width at the strip's row height, bounded by <see cref="MinAspect"/>/<see cref="MaxAspect"/>.</summary>
  public static double ThumbWidth(double aspect) => ThumbWidth(aspect, ThumbHeight);

  /// <summary>Round to whole pixels so the canvas edge lands exactly on the extractor's rendered bitmap.</summary>
  public static double ThumbWidth(double aspect, int paper)
    => Math.Round(paper * Math.Clamp(double.IsFinite(aspect) ? aspect : FallbackAspect, MinAspect, MaxAspect));

  /// <summary>
  /// Lay sheets out left to right: each tile as wide as its sheet, with steady gaps between -
  /// the uniform spacing that holds the run together.
  /// </summary>
  public static IReadOnlyList<StripTile> Tiles(IReadOnlyList<StripSheet> sheets) => Tiles(sheets, ThumbHeight);

  public static IReadOnlyList<StripTile> Tiles(IReadOnlyList<StripSheet> sheets, int paper)
  {
    var tiles = new List<StripTile>(sheets.Count);
    var x = (double)Edge;
    foreach (var sheet in sheets)
    {
      var thumb = ThumbWidth(sheet.Aspect, paper);
      var tile = new StripTile(sheet.Index, x, Math.Max(thumb, MinThumbWidth) + Pad * 2, thumb);
      tiles.Add(tile);
      x += tile.Width + Gap;
    }
    return tiles;
  }

  /// <summary>The strip's scrollable content width - last tile plus the trailing edge.</summary>
  public static double ContentWidth(IReadOnlyList<StripTile> tiles)
    => (tiles.Count > 0 ? tiles[^1].X + tiles[^1].Width : 0) + Edge;

  /// <summary>The sheet under content-space x, or <c>null</c> in a gap or the edges.</summary>
  public static int? HitTest(IReadOnlyList<StripTile> tiles, double x)
  {
    foreach (var tile in tiles)
      if (x >= tile.X && x < tile.X + tile.Width) return tile.Index;
    return null;
  }

  /// <summary>The tile of the sheet at <paramref name="index"/>, found by the sheet's identity rather than the tile's row.</summary>
  public static StripTile? Find(IReadOnlyList<StripTile> tiles, int index)
  {
    foreach (var tile in tiles) if (tile.Index == index) return tile;
    return null;
  }

  /// <summary>Home/End/arrows move the current sheet; <c>null</c> at the ends or when nothing moves.</summary>
  public static int? Step(IReadOnlyList<StripTile> tiles, int current, StripKey key)
  {
    if (tiles.Count == 0) return null;
    var at = -1;
    for (var i = 0; i < tiles.Count; i++)
      if (tiles[i].Index == current) { at = i; break; }
    var step = key switch { StripKey.Home => 0, StripKey.End => tiles.Count - 1, StripKey.Left => at < 0 ? 0 : at - 1, _ => at < 0 ? 0 : at + 1 };
    if (step < 0 || step >= tiles.Count || tiles[step].Index == current) return null;
    return tiles[step].Index;
  }

  /// <summary>The scroll offset that brings <paramref name="tile"/> into view with a small
  /// <paramref name="margin"/> - unless it already is. Keeps the current sheet visible as the
  /// user steps through, so the keyboard never strands it off screen.</summary>
  /// <param name="tile">The tile to show.</param>
  /// <param name="offset">The current scroll offset.</param>
  /// <param name="viewport">The visible strip width.</param>
  /// <param name="content">The scrollable total width of all tiles.</param>
  /// <param name="margin">Preferred gap kept between the tile and the viewport edge when scrolling past it. The value is capped to (viewport - tile.Width) / 2 so wide tiles that almost fill the strip center instead of overflowing.</param>
  /// <returns>The adjusted scroll offset, clamped to [0, content - viewport].</returns>
  public static double ScrollToShow(StripTile tile, double offset, double viewport, double content, double margin)
  {
    if (viewport <= 0) return 0;
    margin = Math.Min(margin, Math.Max(0, (viewport - tile.Width) / 2));
    var left = tile.X - margin;
    var right = tile.X + tile.Width + margin;
    if (left < offset) offset = left;
    else if (right > offset + viewport) offset = right - viewport;
    return ClampOffset(offset, viewport, content);
  }

  public static double ClampOffset(double offset, double viewport, double content)
    => Math.Clamp(offset, 0, Math.Max(0, content - viewport));

  /// <summary>The tooltip a thumbnail carries: a title the view drew, or the creator's name for
  /// it, the markup count in words and the ruler scale - the texts a sheet index references and
  /// a reviewer skims.</summary>
  public static string Tooltip(StripSheet sheet)
  {
    var parts = new List<string> { SheetIndexText.Tooltip(sheet.Label, sheet.Title) };
    if (sheet.Count > 0) parts.Add(sheet.Count + (sheet.Count == 1 ? " markup" : " markups"));
    if (sheet.Scale.Length > 0) parts.Add(sheet.Scale);
    return string.Join(" · ", parts);
  }

  /// <summary>The badge's number: empty when a sheet has no markups, so unreviewed pages stay quiet.</summary>
  public static string Badge(int count) => count > 0 ? count.ToString(CultureInfo.CurrentCulture) : "";

  /// <summary>The badge's width for a text of <paramref name="textWidth"/>: never narrower than a
  /// round floor, padded around the number.</summary>
  public static double BadgeWidth(double textWidth) => Math.Max(BadgeMinWidth, textWidth + 8);

  /// <summary>The indexes of the tiles the window shows, for warming exactly those thumbnails:
  /// tiles that overlap the viewport. Pure geometry, so the extractor only ever renders what
  /// the user can see.</summary>
  public static IReadOnlyList<int> VisibleSheets(IReadOnlyList<StripTile> tiles, double offset, double viewport)
    => viewport <= 0
      ? Array.Empty<int>()
      : tiles.Where(t => t.X + t.Width > offset && t.X < offset + viewport)
        .Select(t => t.Index)
        .ToList();

  /// <summary>The width to request for thumbnails: the strip's while the sheets sit at the bottom, the sidebar's otherwise.</summary>
  public static int ThumbnailWidth(bool sheetsAtBottom) => sheetsAtBottom ? StripThumbnailWidth : SidebarThumbnailWidth;

  /// <summary>True when a request for the panel's narrow thumbnails should become a strip render.</summary>
  public static bool NeedsLargerThumbnails(int requestedWidth, bool sheetsAtBottom) => sheetsAtBottom && requestedWidth > 0 && requestedWidth < StripThumbnailWidth;

  /// <summary>A request without a width is a refresh of what is on screen, so it asks for the
  /// width the current placement uses.</summary>
  public static int RefreshWidth(int requestedWidth, bool sheetsAtBottom)
    => requestedWidth <= 0 ? ThumbnailWidth(sheetsAtBottom) : requestedWidth;

  /// <summary>Where a bitmap goes inside a box: the horizontal offset, the vertical offset and
  /// the scaled bitmap's own size. Aspect ratio is never distorted; scale is uniform (the
  /// tighter axis of the box decides it), and the bitmap is centred in the rest. A degenerate
  /// bitmap comes back as the whole box at zero offset: nothing to fit is nothing to center.</summary>
  public static (double X, double Y, double Width, double Height) Fit(
    double boxWidth, double boxHeight, double imageWidth, double imageHeight)
  {
    if (!(imageWidth > 0) || !(imageHeight > 0))
      return (0, 0, boxWidth, boxHeight);
    var scale = Math.Min(boxWidth / imageWidth, boxHeight / imageHeight);
    double width = imageWidth * scale, height = imageHeight * scale;
    return ((boxWidth - width) / 2, (boxHeight - height) / 2, width, height);
  }

  /// <summary>The integer-pixel version of <see cref="Fit"/>: offsets and size of an
  /// aspect-preserving fit of an image inside a pixel box.</summary>
  public static (int X, int Y, int Width, int Height) FitPixels(int boxWidth, int boxHeight, int imageWidth, int imageHeight, bool upscale = true)
  {
    if (imageWidth <= 0 || imageHeight <= 0 || boxWidth <= 0 || boxHeight <= 0)
      return (0, 0, Math.Max(0, boxWidth), Math.Max(0, boxHeight));
    var scale = Math.Min((double)boxWidth / imageWidth, (double)boxHeight / imageHeight);
    if (!upscale) scale = Math.Min(scale, 1);
    var width = Math.Clamp((int)Math.Round(imageWidth * scale), 1, boxWidth);
    var height = Math.Clamp((int)Math.Round(imageHeight * scale), 1, boxHeight);
    return ((boxWidth - width) / 2, (boxHeight - height) / 2, width, height);
  }
}

/// <summary>The priority signal that makes the render queue follow what is on screen instead
/// of the order the work was submitted in.</summary>
internal static class ThumbnailPriority
{
  public const string Function = "prioritizeThumbnails";

  /// Bumps may bunch; the queue reorders at most this often.
  public const int CoalesceMs = 80;

  /// <summary>The rows a viewport of <paramref name="viewportHeight"/> shows from
  /// <paramref name="top"/>, plus the one cut off at the bottom edge. Empty for an empty
  /// viewport - nothing is on screen, so there is nothing to promote.</summary>
  public static IReadOnlyList<int> VisibleRows(int top, int viewportHeight, int rowHeight, int count)
  {
    if (count <= 0 || rowHeight <= 0 || viewportHeight <= 0) return Array.Empty<int>();
    top = Math.Clamp(top, 0, count - 1);
    var visible = (viewportHeight + rowHeight - 1) / rowHeight + 1;
    return Enumerable.Range(top, Math.Min(visible, count - top)).ToList();
  }
}
