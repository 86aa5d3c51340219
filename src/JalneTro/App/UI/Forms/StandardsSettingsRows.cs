/*
 * Adds two label-and-control rows to a settings grid and keeps them in step with shared standards
 * state. Each row defines a local refresh that re-reads that state and subscribes it to change
 * events. On grid disposal the row unsubscribes refresh and disposes its tooltip. Refresh also
 * runs once at the end to fill the initial values. The author row also enables or disables the
 * caller's scale control according to its own lock.
 */
namespace Allelin;

/// <summary>
/// Settings rows owned by one unified-standards source. Each row unhooks its handlers and
/// disposes its tooltip when the grid is disposed.
/// </summary>
internal static class StandardsSettingsRows
{
    /// <summary>“Author shown as”, with the scale control locked or unlocked alongside it.</summary>
    public static void AddAuthorRow(TableLayoutPanel grid, ComboBox scale)
    {
        var rule = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(230), Margin = new Padding(3, 5, 3, 5) };
        rule.Items.AddRange(["Full name", "Initials"]);
        rule.AccessibleName = "Author shown as";
        var tips = new ThemedToolTip();
        // Set while refresh assigns SelectedIndex, so the handler does not write that programmatic
        // change back through SetAuthorRule.
        bool loading = false;
        rule.SelectedIndexChanged += (_, _) => { if (!loading) Standards.SetAuthorRule(rule.SelectedIndex == 1 ? "initials" : "fullName"); };
        void refresh()
        {
            if (rule.IsDisposed) return;
            // Change events may fire off the UI thread, so refresh re-queues itself on the
            // control's thread before touching any control.
            if (rule.InvokeRequired) { rule.BeginInvoke((Action)refresh); return; }
            loading = true;
            rule.SelectedIndex = Standards.AuthorRule == "initials" ? 1 : 0;
            loading = false;
            bool author = Standards.IsLocked(StandardItem.Author);
            bool scaleLocked = Standards.IsLocked(StandardItem.Scale);
            rule.Enabled = !author;
            tips.SetToolTip(rule, author ? Standards.LockTip : "How your name is written into new markups and replies");
            scale.Enabled = !scaleLocked;
            // Empty text replaces an earlier lock tip once scale is unlocked.
            tips.SetToolTip(scale, scaleLocked ? Standards.LockTip : "");
        }
        grid.Controls.Add(new Label { Text = "Author shown as:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 12, 3) });
        grid.Controls.Add(rule);
        Standards.Changed += refresh;
        AppSettings.Changed += refresh;
        // The events are static, so without this they would keep calling refresh, and keep its
        // controls referenced, after the grid is gone.
        grid.Disposed += (_, _) =>
        {
            Standards.Changed -= refresh;
            AppSettings.Changed -= refresh;
            tips.Dispose();
        };
        refresh();
    }

    /// <summary>The read-only "Standards:" text of a controlled device: what is in force and
    /// where it came from.</summary>
    public static void AddReadout(TableLayoutPanel grid)
    {
        var value = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 3), MaximumSize = Units.Size(260, 0) };
        var tips = new ThemedToolTip();
        void refresh()
        {
            if (value.IsDisposed) return;
            if (value.InvokeRequired) { value.BeginInvoke((Action)refresh); return; }
            value.Text = StandardsText.SettingsValue(Standards.Current, Standards.SourceName);
            // Muted text marks the state where no standards are in force.
            value.ForeColor = Standards.Current == null ? Chrome.TextMuted : Chrome.Text;
            tips.SetToolTip(value, Standards.Current == null ? "" : "Locked items show disabled, “" + Standards.LockTip + "”");
        }
        grid.Controls.Add(new Label { Text = "Standards:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 12, 3) });
        grid.Controls.Add(value);
        Standards.Changed += refresh;
        grid.Disposed += (_, _) => { Standards.Changed -= refresh; tips.Dispose(); };
        refresh();
    }
}
