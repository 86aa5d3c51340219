// Replaces WinForms members that came after .NET Framework 4.8 and that Mono's WinForms lacks:
// TextBox.PlaceholderText, FolderBrowserDialog.InitialDirectory and UseDescriptionForTitle,
// Application.SetHighDpiMode with HighDpiMode.
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

public static class WinFormsMembers
{
    private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();
    private static readonly ConditionalWeakTable<FolderBrowserDialog, StrongBox<bool>> DescriptionTitles = new();

    extension(TextBox box)
    {
        /// <summary>The hint shown in grey while the box is empty and does not have the focus.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var hint) ? hint.Text : "";
            set => Placeholder(box).Text = value ?? "";
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>The folder the dialog opens in: the selected path, until one is chosen.</summary>
        public string InitialDirectory
        {
            get => dialog.SelectedPath;
            set => dialog.SelectedPath = value ?? "";
        }

        /// <summary>Whether the description is meant as the dialog's title; Mono shows it above the folders either way.</summary>
        public bool UseDescriptionForTitle
        {
            get => DescriptionTitles.TryGetValue(dialog, out var use) && use.Value;
            set => DescriptionTitles.GetValue(dialog, _ => new(false)).Value = value;
        }
    }

    extension(Application)
    {
        /// <summary>Asks for a DPI mode: Mono draws at the screen's resolution whatever is asked, so it is always taken.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => true;
    }

    private static Label Placeholder(TextBox box) => Placeholders.GetValue(box, b =>
    {
        var hint = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            ForeColor = SystemColors.GrayText,
            BackColor = Color.Transparent,
            Cursor = Cursors.IBeam,
        };
        void Show() => hint.Visible = b.TextLength == 0 && !b.Focused;
        hint.Click += (_, _) => b.Focus();
        b.TextChanged += (_, _) => Show();
        b.GotFocus += (_, _) => Show();
        b.LostFocus += (_, _) => Show();
        b.FontChanged += (_, _) => hint.Font = b.Font;
        hint.Font = b.Font;
        b.Controls.Add(hint);
        Show();
        return hint;
    });
}

/// <summary>How a program asks to be scaled on screens of high resolution.</summary>
public enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled,
}
