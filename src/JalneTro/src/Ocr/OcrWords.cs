using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

internal readonly record struct OcrPixelWord(string Text, double X, double Y, double Width, double Height, double? Conf = null);

/// Map word boxes from tile pixels to page user space, dropping words the tile does not own.
internal static class OcrWords
{
    private static double R2(double v) => Math.Round(v * 100) / 100;

    /// render pixel Y is top down, PDF Y is up; the page geometry maps each corner into user space.
    public static JsonObject Map(OcrPixelWord w, OcrTile tile, OcrPageGeometry page, double k)
    {
        string text = (w.Text ?? "").Trim();
        if (text.Length == 0 || text.Any(char.IsWhiteSpace) || !(w.Width > 0) || !(w.Height > 0))
        {
            return null;
        }

        double l = tile.X + w.X;
        double t = tile.Y + w.Y;
        if (!tile.Owns(l + w.Width / 2, t + w.Height / 2))
        {
            return null;
        }

        (double Left, double Bottom)[] corners =
        {
            (l, t + w.Height),
            (l + w.Width, t + w.Height),
            (l + w.Width, t),
            (l, t),
        };
        JsonArray quad = new();
        foreach ((double pl, double pb) in corners)
        {
            (double ux, double uy) = page.ToUser(pl, pb, k);
            quad.Add(R2(ux));
            quad.Add(R2(uy));
        }

        JsonObject o = new()
        {
            ["text"] = text,
            ["quad"] = quad,
        };
        if (w.Conf is double c && double.IsFinite(c))
        {
            o["conf"] = Math.Round(Math.Clamp(c, 0, 1), 3);
        }
        return o;
    }

    /// Split a multi-word token into one box per word, spreading the width evenly per character.
    public static IEnumerable<OcrPixelWord> Split(OcrPixelWord w)
    {
        string text = w.Text ?? "";
        string[] parts = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 1)
        {
            if (parts.Length == 1)
            {
                var whole = w with { Text = parts[0] };
                yield return whole;
            }
            yield break;
        }
        double per = w.Width / Math.Max(1, text.Length);
        int at = 0;
        foreach (string part in parts)
        {
            int idx = text.IndexOf(part, at, StringComparison.Ordinal);
            at = idx + part.Length;
            var split = w with
            {
                Text = part,
                X = w.X + idx * per,
                Width = part.Length * per,
            };
            yield return split;
        }
    }
}
