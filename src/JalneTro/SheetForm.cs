namespace Allelin;

/// <summary>
/// The base of the program's dialogs (sheets). A font set on it is raised to the dialogs' type size floor, and
/// when it first loads it is laid out on the sheet grid and drawn in the theme's colours.
/// </summary>
internal class SheetForm : Form
{
    public override Font Font
    {
        get => base.Font;
        set => base.Font = FormGridUi.DialogFont(this, value);
    }

    protected override void OnLoad(EventArgs e)
    {
        FormGridUi.ApplyDialog(this);
        base.OnLoad(e);
    }
}
