namespace Allelin;

/// <summary>
/// The Markups Table's panel layout. Saved as JSON on every change, so the panel comes back
/// the way the user left it.
/// </summary>
internal sealed class MarkupsTableState
{
    public MarkupsTableLayout Layout { get; private set; } = MarkupsTable.Parse(AppSettings.MarkupsTableJson);

    public event Action? Changed;

    /// <summary>Replaces the layout — but only real changes are saved and broadcast.</summary>
    public void Set(MarkupsTableLayout layout)
    {
        if (MarkupsTable.Same(layout, Layout)) return;
        Layout = layout;
        AppSettings.MarkupsTableJson = MarkupsTable.Serialize(layout);
        Changed?.Invoke();
    }
}
