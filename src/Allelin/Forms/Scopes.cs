namespace Allelin;

/// <summary>How a dialog asks which sheets a decision applies to — a single dropdown of the enabled choices.</summary>
internal static class Scopes
{
    // The box has no label of its own, so AccessibleName names the question for screen readers.
    public static ComboBox Box() => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = Units.X(260),
        AccessibleName = "Apply to",
    };

    /// <summary>Loads the enabled choices and selects the first, so that is what a press means by
    /// default; left off the screen when there is only one to pick.</summary>
    public static void Fill(ComboBox box, IReadOnlyList<ScaleScopeChoice> choices)
    {
        box.Items.Clear();
        foreach (var choice in choices.Where(c => c.Enabled))
        {
            box.Items.Add(choice);
        }

        if (box.Items.Count > 0)
        {
            box.SelectedIndex = 0;
        }

        box.Visible = box.Items.Count > 1;
        new ThemedToolTip().SetToolTip(box,
            "Sheets of the same size: every sheet whose paper is this sheet's size, either way round");
    }

    /// <summary>The choice the person settled on; falls back to the sheet when nothing of ours is selected.</summary>
    public static ScaleScope Selected(ComboBox box) =>
        box.SelectedItem is ScaleScopeChoice choice ? choice.Scope : ScaleScope.Sheet;
}
