namespace Allelin;

/// <summary>
/// What the colour and the name a person goes in under mean, kept as data rather
/// than as the classes the WinForms surface draws them with, so the rules that
/// decide them are testable alone.
/// </summary>
internal sealed record Collaborator(
    string Client,
    string Name,
    int Page,
    string? Colour,
    bool Idle,
    IReadOnlyList<string> Selection)
{
    /// <summary>The letters on the cursor's flag, and the circle a selection wears.</summary>
    public string Initials => Presence.Initials(Name);

    /// <summary>
    /// Whether the letters are drawn dark. Lime and the other bright ramps lose a
    /// mid-tone letterform entirely, so the reason a badge is black on lime is here
    /// rather than in the control that draws it.
    /// </summary>
    public bool InkText => Presence.InkOn(Colour);

    /// <summary>How much of this person's colour is in their mark. A tab that has
    /// stopped being used goes paler rather than vanishing, so a person scrolled off
    /// is not read as a person who left.</summary>
    public double Alpha => Idle ? 0.55 : 1.0;

    /// <summary>The name's own alpha, which stays higher than the fill's while idle
    /// so the name is still readable.</summary>
    public double TextAlpha => Idle ? 0.8 : 1.0;
}

/// <summary>
/// One clone of a selected shape's mark laid over its own. Hover says what a click
/// would do; this says who already has it, so reaching for a shape somebody else
/// has is a disagreement with a name on it rather than a silent win someone has to
/// undo.
/// </summary>
internal sealed record PresenceDot(string Colour, string Name)
{
    public string Tooltip => "Selected by " + Name;
}
