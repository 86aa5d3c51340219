using System;
using System.Collections.Generic;

namespace Allelin;

/// <summary>
/// Prompts Pro users to give a sheet that is still on the default scale its drawing scale the first time
/// they measure on it. Each sheet is asked at most once until <see cref="Reset"/>.
/// </summary>
internal sealed class ScalePrompt
{
    public const string Title = "This Sheet Has No Scale";
    /// <summary>The prompt's wording points to the default scale in Settings, which measurements use until a
    /// scale is chosen.</summary>
    public const string Prompt =
        "Pick the drawing's scale, or calibrate from a distance you know. " +
        "Until then measurements use the default scale from Settings.";

    private readonly HashSet<int> _asked = new();

    /// <summary>Forget what has been prompted — a newly opened document asks afresh.</summary>
    public void Reset() => _asked.Clear();

    /// <summary>Whether a tool creates a real-world measurement (and therefore needs a known scale).</summary>
    public static bool IsMeasureTool(string tool) =>
        tool.StartsWith("measure", StringComparison.Ordinal) || tool == "dynamicfill";

    /// <summary>
    /// Whether to ask about the page's scale now: Pro, a measuring tool, a loaded sheet whose scale is
    /// still the default, and not already asked. Marks the page as asked when it returns true — one prompt
    /// per sheet, whether the user then picks, defaults, or cancels.
    /// </summary>
    public bool ShouldAsk(string tool, int page, DocumentModel model, bool pro) =>
        pro
        && IsMeasureTool(tool)
        && page >= 0 && page < model.PageCount
        && model.UsesDefaultScale(page)
        && _asked.Add(page);
}
