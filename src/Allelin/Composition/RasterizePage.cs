using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Script bodies for the rasterize tool. Each body is its own fixed
/// text; the posted value travels under a fixed key, so a body never knits
/// its arguments into its own text.</summary>
internal static class RasterizePage
{
    /// <summary>The sheet boxes, read from
    /// <c>window.allelin.rasterize.sheets()</c>.</summary>
    public const string SheetsBody = "return await window.allelin.rasterize.sheets();";

    /// <summary>The rasterize plan, <c>window.allelin.rasterize.plan(o)</c>,
    /// for the posted options.</summary>
    public const string PlanBody = "return window.allelin.rasterize.plan(o);";

    /// <summary>The run, <c>window.allelin.rasterize.run(o)</c>, with the
    /// posted options.</summary>
    public const string RunBody = "return await window.allelin.rasterize.run(o);";

    /// <summary>Cancels the run through
    /// <c>window.allelin.rasterize.cancel()</c>.</summary>
    public const string CancelScript = "window.allelin.rasterize.cancel(); 0";

    /// <summary>The export, <c>window.allelin.rasterize.write(url)</c> with
    /// the chosen file path.</summary>
    public const string WriteBody = "return await window.allelin.rasterize.write(url);";

    /// <summary>Lets the user pick a region of a sheet; the answer is
    /// <c>{ page, rect }</c>.</summary>
    public const string PickRegionBody =
        "return window.allelin.rasterize.pickRegion();";

    /// <summary>The body's fixed options object.</summary>
    public static JsonObject Options(JsonObject o) => new() { ["o"] = o };

    /// <summary>The export body's fixed args object.</summary>
    public static JsonObject WriteArgs(string url) => new() { ["url"] = url };

    /// <summary>How long the plan may take.</summary>
    public static readonly TimeSpan PlanTimeout = TimeSpan.FromSeconds(30);
}
