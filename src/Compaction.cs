using System.Text.Json;

namespace Allelin;

/// <summary>A comparison's progress, as the background worker reports it.</summary>
internal sealed record CompareProgressMessage(int Done, int Total, int Regions, bool Cancelled)
{
    public static CompareProgressMessage Parse(JsonElement m)
        => new(Math.Max(0, PageMessage.Int(m, "done")), Math.Max(0, PageMessage.Int(m, "total")),
            Math.Max(0, PageMessage.Int(m, "regions")), PageMessage.Bool(m, "cancelled"));

    /// <summary>A determinate bar once there is more than one sheet to count
    /// off; below that there is nothing worth measuring.</summary>
    public bool Determinate => Total > 1;

    public string Text => Cancelled
        ? "Stopping after this sheet…"
        : Total <= 1 ? "Comparing…"
            : FormattableString.Invariant($"Comparing sheet {Math.Min(Done + 1, Total)} of {Total}… {Regions} change{(Regions == 1 ? "" : "s")} so far");
}
