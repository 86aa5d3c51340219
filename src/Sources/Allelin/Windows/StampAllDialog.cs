using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The one dialog of <b>Apply Stamp to Every Sheet</b>: which stamp, over which
/// sheets, where on each page, and how far from the edge. There is no size field: each copy
/// is the stamp at its own size, the size every stamp already has.</summary>
internal sealed class StampAllDialog : PageToolDialog
{
    /// <summary>One thing that can become the repeated stamp. <c>FromSelected</c> marks the
    /// selected markup (only offered when it is a stamp) rather than a stored one.</summary>
    public sealed record StampChoice(string Title, JsonObject Source, bool FromSelected);

    private readonly IReadOnlyList<StampChoice> _stamps;
    private readonly SheetScopeModel _scope;
    private readonly StampAllOptions _options;
    private readonly ComboBox _stamp;
    private readonly ComboBox _scopeBox;
    private bool _loading;

    private readonly ComboBox _position = Popup("Position", StampAllOptions.Positions.Select(p => p.Title), 0);
    private readonly ComboBox _margin = Popup("Margin", StampAllOptions.Margins.Select(m => m.Title), 0);
    private readonly Button _apply = new() { Text = "Apply", AutoSize = true, DialogResult = DialogResult.OK };

    public StampAllDialog(IReadOnlyList<StampChoice> stamps, string? rememberedStamp, StampAllOptions options, SheetScopeModel scope)
        : base("Apply Stamp to Every Sheet", "Each sheet gets its own copy, an ordinary stamp markup with its sheet's name and number filled in. Edit ▸ Undo removes them all.", 500)
    {
        _stamps = stamps;
        _scope = scope;
        _options = options;

        _stamp = Popup("Stamp", stamps.Count > 0 ? stamps.Select(s => s.Title) : ["No stamps yet"], 0);
        int remembered = 0;
        if (stamps.Count > 0 && !stamps[0].FromSelected && rememberedStamp != null)
            for (int i = 0; i < stamps.Count; i++)
                if (stamps[i].Title == rememberedStamp) remembered = i;
        _stamp.SelectedIndex = 0;
        _stamp.SelectedIndex = remembered;
        _stamp.Enabled = stamps.Count > 0;

        _scopeBox = ScopePopup(scope, "Sheets");
        _position.SelectedIndex = options.Position;
        _margin.SelectedIndex = options.Margin;

        Row("Stamp:", _stamp);
        Row("Sheets:", _scopeBox);
        Row("Position:", _position);
        Row("Margin:", _margin);
        Build(_apply);
        _apply.Enabled = stamps.Count > 0;

        _stamp.SelectedIndexChanged += (_, _) => Changed();
        _position.SelectedIndexChanged += (_, _) => Changed();
        Changed();
    }

    public StampChoice? Stamp => _stamps.Count == 0 ? null : _stamps[Math.Max(0, _stamp.SelectedIndex)];

    public SheetScopeKind Scope => _scope.KindAt(_scopeBox.SelectedIndex);

    public StampAllOptions Options
    {
        get
        {
            _options.Position = Math.Max(0, _position.SelectedIndex);
            _options.Margin = Math.Max(0, _margin.SelectedIndex);
            return _options;
        }
    }

    /// <summary>Refit the position and the margin to the chosen stamp.</summary>
    private void Changed()
    {
        if (_loading) return;
        _loading = true;
        _options.Position = Math.Max(0, _position.SelectedIndex);
        _options.Source(Stamp?.FromSelected ?? false);
        _position.SelectedIndex = _options.Position;      // Source may have changed the position
        _margin.Enabled = _options.MarginEnabled;
        _loading = false;
    }
}
