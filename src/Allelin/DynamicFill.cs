using System.Text.Json;

namespace Allelin;

/// <summary>Dynamic Fill (#157) on the native surface: the "Fill gap" preference.</summary>
internal sealed record DynamicFillResult(bool Ok, string? Id, string Reason);

internal static class DynamicFillRules
{
    public const double MinGap = 0.0;
    public const double MaxGap = 12.0;
    public const double DefaultGap = 4.0;
    public const double Step = 0.5;
    public const int Steps = (int)(MaxGap / Step);
    public const string Tip = "Fill gap: door openings narrower than this count as closed";

    /// <summary>Clamp to 0–12pt in 0.5pt steps (not-a-number snaps to the default, like pageScale).</summary>
    public static double Clamp(double gap)
    {
        if (!double.IsFinite(gap)) return DefaultGap;
        return Math.Round(Math.Min(MaxGap, Math.Max(MinGap, gap)) / Step, MidpointRounding.AwayFromZero) * Step;
    }

    public static int ToStep(double gap) => (int)Math.Round(Clamp(gap) / Step);
    public static double FromStep(int step) => Clamp(step * Step);

    /// <summary>"4 pt" / "2.5 pt" — the menu item's caption.</summary>
    public static string Title(double gap)
    {
        gap = Clamp(gap);
        return (gap == Math.Round(gap) ? ((int)gap).ToString(System.Globalization.CultureInfo.InvariantCulture) : gap.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)) + " pt";
    }

    public static string Script(double gap) => "window.allelin.setFillGap(" + Clamp(gap).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "); 0";

    public static bool NeedsSending(double gap) => Clamp(gap) != DefaultGap;

    public static DynamicFillResult Parse(JsonElement m)
    {
        var ok = m.ValueKind == JsonValueKind.Object && m.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
        var id = m.ValueKind == JsonValueKind.Object && m.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
        var reason = m.ValueKind == JsonValueKind.Object && m.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() ?? "" : "";
        return new DynamicFillResult(ok, id, reason);
    }

    /// <summary>What a result UPDATE says, or null. An unrecognised shape is dropped in silence.</summary>
    public static string? Note(DynamicFillResult r) =>
        !r.Ok && r.Reason.Trim().Length is not 0 ? "Dynamic Fill: " + r.Reason.Trim() : null;

    /// <summary>How long a fill's note stays: no click can come (the result lands later on its own),
    /// so it fades like the window's own notes.</summary>
    public static readonly TimeSpan NoteTime = TimeSpan.FromSeconds(6);
}
