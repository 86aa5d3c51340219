namespace Allelin;

/// <summary>
/// Owns the popped-out Properties / List / Layers panels for a process. The rules live in
/// PopOutRules; this keeps one secondary window per section, hosted by the main form.
/// </summary>
internal static class DetachedPanels
{
    private static readonly Dictionary<ColumnSection, DetachedPanelForm> Forms = [];
    private static MainForm? _target;

    public static bool IsDetached(ColumnSection section) => AppSettings.SectionDetached(section);

    /// <summary>
    /// Toggles pop-out for <paramref name="section"/>. Detaching also turns the panel on.
    /// </summary>
    public static void SetDetached(ColumnSection section, bool on)
    {
        if (on)
        {
            // The pop-out hint is spent once a panel leaves for its own window.
            MainForm.EndPopOutHint();
            switch (section)
            {
                case ColumnSection.Properties: AppSettings.PropertiesVisible = true; break;
                case ColumnSection.List: AppSettings.MarkupsListVisible = true; break;
                default: AppSettings.LayersVisible = true; break;
            }
        }

        switch (section)
        {
            case ColumnSection.Properties: AppSettings.PropertiesDetached = on; break;
            case ColumnSection.List: AppSettings.ListDetached = on; break;
            default: AppSettings.LayersDetached = on; break;
        }

        Sync();
    }

    public static void Attach(MainForm form)
    {
        if (form.IsDisposed) return;
        _target = form;
        Sync();
    }

    public static void Detach(MainForm form)
    {
        // A detached window that outlives the form that lent it content carries the
        // form's GC roots with it; strip those first, whether or not another form will
        // be lent content afterwards — `form` is being torn down either way.
        foreach (var d in Forms.Values.Where(p => !p.IsDisposed))
        {
            d.ReleaseContentOf(form);
            if (d.Owner == form) d.Owner = null;
        }
        if (_target != form) return;
        _target = Application.OpenForms.OfType<MainForm>()
            .LastOrDefault(f => f != form && !f.IsDisposed && f.Visible);
        Sync();
    }

    /// <summary>Shows, hides, or (re)hosts each pop-out window.</summary>
    public static void Sync()
    {
        foreach (var section in PopOutRules.Sections)
        {
            Forms.TryGetValue(section, out var fw);
            MainForm? host = _target;
            if (!IsDetached(section) || host is null || host.IsDisposed)
            {
                if (fw is not null && !fw.IsDisposed)
                {
                    fw.ReleaseContent();
                    if (fw.Visible) fw.HidePanel();
                    if (fw.Owner is not null) fw.Owner = null;
                }
                continue;
            }

            if (fw is null || fw.IsDisposed)
            {
                fw = new DetachedPanelForm(section);
                Forms[section] = fw;
            }

            fw.Host(host);
            if (fw.Owner != host) fw.Owner = host;
            if (host.SectionShown(section))
            {
                if (!fw.Visible)
                {
                    // Placed below the Properties window's height when one exists.
                    int offset = Forms.TryGetValue(ColumnSection.Properties, out var p) ? p.Height : 0;
                    fw.PlaceFirst(host, offset);
                    fw.Show();
                }
            }
            else if (fw.Visible) fw.HidePanel();
        }
    }

    public static void RefreshTips()
    {
        foreach (var f in Forms.Values.Where(p => !p.IsDisposed)) f.RefreshTip();
    }

    public static void ApplyTheme()
    {
        foreach (var f in Forms.Values.Where(p => !p.IsDisposed)) f.ApplyColors();
    }

    /// Whether the form is one of the pop-out panel windows.
    public static bool Owns(Form? form) => form is not null && Forms.Values.Contains(form);

    /// Diagnostic string for automation harness: each section and whether it is docked,
    /// detached and visible, or detached but hidden.
    public static string Describe() =>
        string.Join(" ", PopOutRules.Sections.Select(s =>
        {
            string name = DescribeName(s);
            string state = !IsDetached(s) ? "docked"
                : Forms.GetValueOrDefault(s) is { Visible: true } ? "detached"
                : "detached hidden";
            return name + " " + state;
        }));

    private static string DescribeName(ColumnSection s) => s switch
    {
        ColumnSection.Properties => "properties",
        ColumnSection.List => "list",
        _ => "layers",
    };
}
