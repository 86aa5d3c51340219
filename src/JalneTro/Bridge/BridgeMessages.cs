using System.Collections.Generic;

namespace Allelin;

// The WebView<->native JSON wire format as record types, so the contract is compiler-checked
// instead of string-built. Each sealed record carries compiler-generated value equality,
// ToString and deconstruct; construction is by named argument and properties are init-only.

/// <summary>Calibration request: a page index, the picked points and their stated length.</summary>
internal sealed record CalibrateRequest(
    int PageIndex,
    IReadOnlyList<(double X, double Y)> Points,
    double PointsLength);

/// <summary>
/// The WebView's inline editor gained or lost focus.
/// </summary>
internal sealed record EditingMessage(string Id, bool Active, bool Typing)
{
    /// <summary>
    /// Tool keys are suspended while an editor is active.
    /// </summary>
    public bool SuspendsToolKeys => Active;
}

/// <summary>
/// Length-tool type-to-edit verdict. Ok=false means the typed value could not be parsed and
/// the host beeps. All fields are nullable so partial messages still parse.
/// </summary>
internal sealed record TypedLengthMessage(bool? Ok, string? Text, double? Metres)
{
    /// <summary>True only when Ok is explicitly false.</summary>
    public bool ShouldBeep => Ok == false;
}

/// <summary>
/// Context menu request: the right-click point plus the ids under/near it. Optional text and
/// callout/count/label details default so a message only sets what it has.
/// </summary>
internal sealed record ContextRequest(
    double X,
    double Y,
    IReadOnlyList<string> Ids,
    string Text = "",
    CalloutContext? Callout = null,
    CountContext? Count = null,
    LabelContext? Label = null);

/// <summary>
/// A save failed: the status code and its message.
/// </summary>
internal sealed record SaveFailure(int Status, string Message);

/// <summary>
/// A clicked link: its href, an optional page, and an optional file with a page in it.
/// </summary>
internal sealed record LinkTarget(
    string Href,
    int? Page,
    string File = "",
    int FilePage = 0);

/// <summary>
/// The visible document region of a page.
/// </summary>
internal sealed record ViewportRequest(
    int PageIndex,
    IReadOnlyList<double> Rect)
{
    /// <summary>
    /// A viewport is usable when the rect has four values and the page index is not negative.
    /// </summary>
    public bool Valid => Rect.Count == 4 && PageIndex >= 0;
}
